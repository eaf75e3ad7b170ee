namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents a media input collection.
	/// </summary>

	public abstract class IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaInputCollection> : Collection<TIInput, TMediaInputCollection>
		where TIOutput : IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TIInput : IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TMediaInputCollection : IMediaInputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaInputCollection>
	{
		/// <summary>
		/// Gets or sets the output.
		/// </summary>

		public TIOutput Output { get; set; }

		/// <summary>
		/// Creates a new instance of [IMediaInputCollection].
		/// </summary>
		/// <param name="output">The output.</param>
		public IMediaInputCollection(TIOutput output)
		{
			Output = output;
		}

		/// <summary>
		/// Destroys this instance.
		/// </summary>
		public void Destroy()
		{
			// disconnect
			RemoveAll();
			// Output is cleared only after RemoveAll, so every input removed here is still
			// unlinked from the current output.
			Output = default(TIOutput);

			// Drop the snapshots so no output reference outlives Destroy.
			_ToAdd = default(TIOutput);
			_ToRemove = default(TIOutput);
		}

		#region Method Implementations

		/// <summary>
		/// Snapshots of Output, taken when an add or remove succeeds and read by the NoLock
		/// callbacks, so a value is linked to or unlinked from the output seen at that moment.
		/// </summary>
		private TIOutput _ToAdd = default(TIOutput);
		private TIOutput _ToRemove = default(TIOutput);

		protected override void AddSuccess(TIInput value)
		{
			base.AddSuccess(value);

			_ToAdd = Output; // in case it's pulled out from under us while adding.
		}

		protected override void AddSuccessNoLock(TIInput value)
		{
			base.AddSuccessNoLock(value);

			value.AddInput(_ToAdd);
		}

		protected override void RemoveSuccess(TIInput value)
		{
			base.RemoveSuccess(value);

			_ToRemove = Output; // in case it's pulled out from under us while removing.
		}

		protected override void RemoveSuccessNoLock(TIInput value)
		{
			base.RemoveSuccessNoLock(value);

			var toRemove = _ToRemove;
			// No output was set when the remove succeeded, so there is nothing to unlink.
			if (toRemove != null)
			{
				value.RemoveInput(toRemove);
			}
		}

		#endregion
	}
}

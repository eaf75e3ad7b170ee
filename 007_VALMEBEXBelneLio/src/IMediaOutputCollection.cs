namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents a media output collection.
	/// </summary>

	public abstract class IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaOutputCollection> : Collection<TIOutput, TMediaOutputCollection>
		where TIOutput : IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TIInput : IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>
		where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat>
		where TFormat : MediaFormat<TFormat>
		where TMediaOutputCollection : IMediaOutputCollection<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat, TMediaOutputCollection>
	{
		/// <summary>
		/// Gets or sets the input.
		/// </summary>

		public TIInput Input { get; set; }

		/// <summary>
		/// Creates a new instance of [IMediaOutputCollection].
		/// </summary>
		/// <param name="input">The input.</param>
		public IMediaOutputCollection(TIInput input)
		{
			Input = input;
		}

		/// <summary>
		/// Destroys this instance.
		/// </summary>
		public void Destroy()
		{
			// disconnect
			RemoveAll();
			// Input is cleared only after RemoveAll, so every output removed here is still
			// unlinked from the current input.
			Input = default(TIInput);

			// Drop the snapshots so no input reference outlives Destroy.
			_ToAdd = default(TIInput);
			_ToRemove = default(TIInput);
		}

		#region Method Implementations

		/// <summary>
		/// Snapshots of Input, taken when an add or remove succeeds and read by the NoLock
		/// callbacks, so a value is linked to or unlinked from the input seen at that moment.
		/// </summary>
		private TIInput _ToAdd = default(TIInput);
		private TIInput _ToRemove = default(TIInput);

		protected override void AddSuccess(TIOutput value)
		{
			base.AddSuccess(value);

			_ToAdd = Input; // in case it's pulled out from under us while adding.
		}

		protected override void AddSuccessNoLock(TIOutput value)
		{
			base.AddSuccessNoLock(value);

			value.AddOutput(_ToAdd);
		}

		protected override void RemoveSuccess(TIOutput value)
		{
			base.RemoveSuccess(value);

			_ToRemove = Input; // in case it's pulled out from under us while removing.
		}

		protected override void RemoveSuccessNoLock(TIOutput value)
		{
			base.RemoveSuccessNoLock(value);

			var toRemove = _ToRemove;
			// No input was set when the remove succeeded, so there is nothing to unlink.
			if (toRemove != null)
			{
				value.RemoveOutput(toRemove);
			}
		}

		#endregion
	}
}

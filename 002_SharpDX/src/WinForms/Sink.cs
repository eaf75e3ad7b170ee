/*
 * Binds the SharpDX sink to WinForms. A Control serves as the view, and its window handle, width
 * and height are passed to the base class. When no control is given, a plain new Control is
 * created.
 */
using System;
using System.Windows.Forms;
using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.SharpDX.WinForms
{
	public class Sink : BelneLio.SharpDX.Sink<Control>
	{
		public Sink()
		{
		}

		public Sink(IVideoOutput input) : base(input)
		{
		}

		public Sink(IVideoOutput[] inputs) : base(inputs)
		{
		}

		public Sink(Control view) : base(view)
		{
		}

		public Sink(Control view, IVideoOutput input) : base(view, input)
		{
		}

		public Sink(Control view, IVideoOutput[] inputs) : base(view, inputs)
		{
		}

		protected override Control CreateView()
		{
			return new Control();
		}

		protected override IntPtr GetViewHandle(Control view)
		{
			return view.Handle;
		}

		protected override double GetViewWidth(Control view)
		{
			return view.Width;
		}

		protected override double GetViewHeight(Control view)
		{
			return view.Height;
		}
	}
}

// A stand-in for Microsoft.Web.WebView2.WinForms (WebView2 runs only on Windows), written from the callers (028):
// a plain control over the stand-in CoreWebView2; it shows no page, it navigates and raises the events.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Control, ISupportInitialize
	{
		private Uri _source;

		public CoreWebView2 CoreWebView2 { get; private set; }

		/// <summary>Setting it navigates once the core exists.</summary>
		public Uri Source
		{
			get => _source;
			set
			{
				_source = value;
				CoreWebView2?.Navigate(value.AbsoluteUri);
			}
		}

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
		{
			if (CoreWebView2 == null)
			{
				CoreWebView2 = new CoreWebView2(new TimerContext());
				if (_source != null) CoreWebView2.Navigate(_source.AbsoluteUri);
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Runs the core's steps one per timer tick on the thread that runs the window's message loop, so nothing
		/// runs once that loop has ended (Mono's WindowsFormsSynchronizationContext posts to the first UI thread only).
		/// </summary>
		private sealed class TimerContext : SynchronizationContext
		{
			private readonly Queue<Tuple<SendOrPostCallback, object>> _queue = new Queue<Tuple<SendOrPostCallback, object>>();
			private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 1 };

			public TimerContext()
			{
				_timer.Tick += (o, e) =>
				{
					if (_queue.Count == 0) _timer.Stop();
					else
					{
						var step = _queue.Dequeue();
						step.Item1(step.Item2);
					}
				};
			}

			public override void Post(SendOrPostCallback d, object state)
			{
				_queue.Enqueue(Tuple.Create(d, state));
				_timer.Start();
			}
		}

		void ISupportInitialize.BeginInit() { }

		void ISupportInitialize.EndInit() { }
	}
}

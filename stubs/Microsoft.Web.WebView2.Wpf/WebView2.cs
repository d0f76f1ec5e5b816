// A stand-in for Microsoft.Web.WebView2.Wpf (WebView2 runs only on Windows), written from the callers (026):
// a plain WPF control over the stand-in CoreWebView2; it shows no page and runs no script.
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Wpf
{
	public class WebView2 : Control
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
			if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
			if (_source != null) CoreWebView2.Navigate(_source.AbsoluteUri);
			return Task.CompletedTask;
		}

		/// <summary>No script engine: every script yields JSON null, as an undefined result does.</summary>
		public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
	}
}

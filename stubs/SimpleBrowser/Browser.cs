// A stand-in for the SimpleBrowser headless browser, written from the callers (010): navigates over HttpClient,
// finds form elements in the page, fills and submits forms, keeps the cookies of every response.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;

namespace SimpleBrowser
{
	public enum ElementType { Anchor, TextField, Button, RadioButton, Checkbox, SelectBox, Script }

	public class HttpRequestLog
	{
		public string Method { get; set; }
		public Uri Url { get; set; }
		public int ResponseCode { get; set; }
	}

	public class Browser
	{
		private static readonly Regex TagPattern = new Regex(@"<(/?)(input|button|select|textarea|form|a)\b([^>]*)>", RegexOptions.IgnoreCase);
		private static readonly Regex AttributePattern = new Regex(@"([\w:.-]+)(?:\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+)))?");
		private List<HtmlElement> _elements = new List<HtmlElement>();

		public int Timeout { get; set; } = 30000;
		public CookieContainer Cookies { get; } = new CookieContainer();
		public Exception LastWebException { get; private set; }
		public Uri Url { get; private set; }
		public string CurrentHtml { get; private set; }

		public event Action<Browser, string> MessageLogged;
		public event Action<Browser, HttpRequestLog> RequestLogged;

		public bool Navigate(Uri url) => Request(HttpMethod.Get, url, null);

		public bool Navigate(string url) => Navigate(new Uri(url));

		internal bool Request(HttpMethod method, Uri url, HttpContent content)
		{
			LastWebException = null;
			try
			{
				using (var client = new HttpClient(new HttpClientHandler { CookieContainer = Cookies, AllowAutoRedirect = true }) { Timeout = TimeSpan.FromMilliseconds(Timeout) })
				using (var response = client.SendAsync(new HttpRequestMessage(method, url) { Content = content }).GetAwaiter().GetResult())
				{
					RequestLogged?.Invoke(this, new HttpRequestLog { Method = method.Method, Url = url, ResponseCode = (int)response.StatusCode });
					Url = response.RequestMessage.RequestUri;
					CurrentHtml = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
					_elements = Parse(CurrentHtml);
					if (!response.IsSuccessStatusCode)
						throw new WebException($"The remote server returned an error: ({(int)response.StatusCode}) {response.ReasonPhrase}.", WebExceptionStatus.ProtocolError);
				}
				return true;
			}
			catch (Exception ex)
			{
				LastWebException = ex;
				Log(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Only input, button, select, textarea, form and a tags are parsed, so an id on any other
		/// element is never found. SimpleBrowser finds it.
		/// </summary>
		public HtmlResult Find(string id) => new HtmlResult(this, _elements.Where(e => e.Attr("id") == id));

		public HtmlResult Find(ElementType elementType, string attributeName, string attributeValue) =>
			new HtmlResult(this, _elements.Where(e => e.Is(elementType) && string.Equals(e.Attr(attributeName), attributeValue, StringComparison.OrdinalIgnoreCase)));

		public bool ContainsText(string text) => CurrentHtml != null && CurrentHtml.Contains(text);

		public void Log(string message) => MessageLogged?.Invoke(this, message);

		private static List<HtmlElement> Parse(string html)
		{
			var elements = new List<HtmlElement>();
			HtmlElement form = null;
			foreach (Match tag in TagPattern.Matches(html ?? ""))
			{
				var name = tag.Groups[2].Value.ToLowerInvariant();
				if (tag.Groups[1].Length > 0)
				{
					if (name == "form") form = null;
					continue;
				}
				var element = new HtmlElement { Tag = name, Form = form };
				foreach (Match a in AttributePattern.Matches(tag.Groups[3].Value))
					element.Attributes[a.Groups[1].Value] = WebUtility.HtmlDecode(a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Success ? a.Groups[3].Value : a.Groups[4].Value);
				element.Value = element.Attr("value");
				if (name == "form") form = element;
				elements.Add(element);
			}
			return elements;
		}

		internal bool Submit(HtmlElement form, HtmlElement submitter)
		{
			// A select sends its own value attribute, or an empty string when it has none.
			// SimpleBrowser sends the value of the chosen option.
			var fields = _elements.Where(e => e.Form == form && e.Attr("name") != null && !e.Attributes.ContainsKey("disabled")
				&& (e.Tag == "input" || e.Tag == "select" || e.Tag == "textarea" || e == submitter))
				.Where(e => !(e.Is(ElementType.Button) && e != submitter))
				.Where(e => !(e.Is(ElementType.Checkbox) || e.Is(ElementType.RadioButton)) || e.Attributes.ContainsKey("checked"))
				.Select(e => new KeyValuePair<string, string>(e.Attr("name"), e.Value ?? (e.Is(ElementType.Checkbox) ? "on" : "")))
				.ToList();
			var action = new Uri(Url, form?.Attr("action") ?? "");
			if (string.Equals(form?.Attr("method"), "post", StringComparison.OrdinalIgnoreCase))
				return Request(HttpMethod.Post, action, new FormUrlEncodedContent(fields));
			var query = string.Join("&", fields.Select(f => Uri.EscapeDataString(f.Key) + "=" + Uri.EscapeDataString(f.Value)));
			return Request(HttpMethod.Get, new UriBuilder(action) { Query = query }.Uri, null);
		}
	}

	internal class HtmlElement
	{
		public string Tag;
		public HtmlElement Form;
		public string Value;
		public Dictionary<string, string> Attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public string Attr(string name) => Attributes.TryGetValue(name, out var value) ? value : null;

		public bool Is(ElementType type)
		{
			var inputType = (Attr("type") ?? "text").ToLowerInvariant();
			switch (type)
			{
				case ElementType.Anchor: return Tag == "a";
				case ElementType.Button: return Tag == "button" || Tag == "input" && (inputType == "submit" || inputType == "button" || inputType == "image");
				case ElementType.Checkbox: return Tag == "input" && inputType == "checkbox";
				case ElementType.RadioButton: return Tag == "input" && inputType == "radio";
				case ElementType.SelectBox: return Tag == "select";
				case ElementType.TextField: return Tag == "textarea" || Tag == "input" && new[] { "text", "password", "email", "hidden", "number", "tel", "url", "search" }.Contains(inputType);
				default: return false;
			}
		}
	}

	public class HtmlResult
	{
		private readonly Browser _browser;
		private readonly HtmlElement _element;

		internal HtmlResult(Browser browser, IEnumerable<HtmlElement> elements)
		{
			_browser = browser;
			_element = elements.FirstOrDefault();
		}

		public bool Exists => _element != null;

		public string Value
		{
			get => _element?.Value;
			set
			{
				if (_element == null) throw new InvalidOperationException("The element does not exist");
				_element.Value = value;
			}
		}

		public bool Click()
		{
			if (_element == null) throw new InvalidOperationException("The element does not exist");
			if (_element.Tag == "a") return _browser.Navigate(new Uri(_browser.Url, _element.Attr("href") ?? ""));
			var type = (_element.Attr("type") ?? (_element.Tag == "button" ? "submit" : "")).ToLowerInvariant();
			return type == "submit" || type == "image" ? _browser.Submit(_element.Form, _element) : false;
		}
	}
}

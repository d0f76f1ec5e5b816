/*
 * Turns any exception into a user-facing one. A fixed, ordered list of converters is searched for
 * the first that accepts the exception, and that converter wraps it in an
 * InvalidOperationException whose message comes from Strings, keeping the original as the inner
 * exception. The final converter names no types and so accepts any exception.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.ServiceModel;

namespace Assemble.Publisher.Common
{
	/// <summary>
	/// Exception extensions.
	/// </summary>
	public static class ExceptionExtensions
	{
		public static void ThrowFriendly(this Exception exception)
		{
			// The thrown exception is the converted one, so its stack trace starts here; the
			// original is reachable only through InnerException.
			throw exception.ToFriendly();
		}

		public static Exception ToFriendly(this Exception exception)
		{
			// Only one level is unwrapped, and AggregateException.InnerException is its first
			// inner exception, so any other inner exceptions are not considered.
			if (exception is AggregateException && exception.InnerException != null)
				exception = exception.InnerException;

			// Converters are tried in list order and the first match wins, so a more specific type
			// must be added before the catch-all.
			return Converters.Where(converter => converter.CanConvert(exception))
				.Select(converter => converter.Convert(exception))
				.FirstOrDefault() ?? exception;
		}

		private static List<ExceptionConverter> CreateConverters()
		{
			var converters = new List<ExceptionConverter>();

			// CommunicationException
			converters.Add(ExceptionConverter.ForTypes(e => Strings.Network_Error,
				typeof(CommunicationException)));

			// UnauthorizedAccessException
			converters.Add(ExceptionConverter.ForTypes(e => Strings.Unauthorized_Access,
				typeof(UnauthorizedAccessException)));

			// ConfigurationException
			converters.Add(ExceptionConverter.ForTypes(e => Strings.Configuration_Error,
				typeof(ConfigurationException)));

			// Last converter is the default.
			converters.Add(ExceptionConverter.ForTypes(e => Strings.Unexpected_Error));

			return converters;
		}

		/// <summary>
		/// Static initializers run in declaration order, and the list is built once and shared by
		/// all calls.
		/// </summary>
		private static readonly List<ExceptionConverter> Converters = CreateConverters();

		private class ExceptionConverter
		{
			private readonly Predicate<Exception> _condition;
			private readonly Func<Exception, Exception> _conversion;

			public static ExceptionConverter ForTypes(Func<Exception, string> messageGenerator, params Type[] types)
			{
				// The original exception becomes InnerException, so detail for logging is kept
				// behind the friendly message.
				return ForTypes(e => new InvalidOperationException(messageGenerator(e), e), types);
			}

			public static ExceptionConverter ForTypes(Func<Exception, Exception> conversion, params Type[] types)
			{
				// An empty types array accepts every exception. Otherwise IsInstanceOfType also
				// matches subclasses, so a subclass of CommunicationException gets the network
				// message.
				return new ExceptionConverter(conversion, e => types.Length == 0 || types.Any(t => t.IsInstanceOfType(e)));
			}

			private ExceptionConverter(Func<Exception, Exception> conversion, Predicate<Exception> condition = null)
			{
				if (conversion == null) throw new ArgumentNullException("conversion");
				_condition = condition;
				_conversion = conversion;
			}

			public bool CanConvert(Exception exception)
			{
				// A converter with no condition never matches.
				return _condition != null && _condition(exception);
			}

			public Exception Convert(Exception exception)
			{
				if (exception == null) throw new ArgumentNullException();
				return _conversion(exception);
			}
		}
	}
}

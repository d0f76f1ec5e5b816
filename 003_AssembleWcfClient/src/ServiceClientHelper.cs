/*
 * Runs calls against WCF services of contract T, building each client channel from a cached
 * ChannelFactory and turning failures into events. CreateProxy reads endpoint settings from
 * assemble.connections.config beside the assembly when that file exists, otherwise from the
 * running program's configuration, and asks GetChannelFactory for a pooled factory. Call and
 * CallAsync wrap CallUnsafe and CallUnsafeAsync, which open the channel, run the caller's delegate
 * and close it. On failure the wrappers abort the channel and raise Unautheniticated,
 * CannotConnect or ServiceVersionMismatch. OpenProxy and HandleAsyncResult split the same work for
 * callers that finish the call themselves, and every path shares the single _proxy field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Configuration;
using System.ServiceModel.Description;
using System.Threading.Tasks;
using Assemble.Dto.Contracts.EventArgs;
using NLog;
using CommunicationException = System.ServiceModel.CommunicationException;

namespace Assemble.Wcf.Client
{
	/// <summary>
	/// Receives the channel cast to the contract; the helper opens it before the delegate runs and
	/// closes it after the delegate returns.
	/// </summary>
	public delegate Task ServiceDelegateAsync<in T>(T proxy);

	public delegate void ServiceDelegate<in T>(T proxy);

	public class ServiceClientHelper<T>
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		private static readonly IDictionary<string, ChannelFactory<T>> _channelPool = new Dictionary<string, ChannelFactory<T>>();

		private delegate ChannelFactory<T> CreateChannelFactoryDelegate();

		/// <summary>
		/// Holds the channel from the most recent CreateProxy; the error handlers and
		/// HandleAsyncResult abort or close whatever it holds at that moment.
		/// </summary>
		private IClientChannel _proxy;

		/// <summary>
		/// Built by the first CreateProxy that finds the connections file and reused afterwards,
		/// while the configuration itself is reopened on every call.
		/// </summary>
		private System.Configuration.ExeConfigurationFileMap _fileMap;

		public static void ClearChannelPool()
		{
			_channelPool.Clear();
		}

		public static void ClearChannelPool(string endpointConfigurationName, string url)
		{
			// The key is built as in GetChannelFactory: a null url adds nothing, so this matches a
			// factory pooled without a URL.
			string key = endpointConfigurationName + url;

			if (_channelPool.ContainsKey(key))
			{
				Logger.Debug("ClearChannelPool clearing connection");
				_channelPool.Remove(key);
			}
		}

		public event EventHandler<ConnectionEventArgs> Unautheniticated;
		public event EventHandler<ConnectionEventArgs> CannotConnect;
		public event EventHandler<ConnectionEventArgs> ServiceVersionMismatch;

		protected virtual void OnUnauthenticated(string uri)
		{
			if (null != Unautheniticated)
			{
				Unautheniticated(this, new ConnectionEventArgs { BearerToken = CredentialContainer.Credentials != null ? CredentialContainer.Credentials.BearerToken : string.Empty, URL = uri });
			}
		}

		protected virtual bool OnCannotConnect(string uri)
		{
			// The return value is true only if a subscriber set Handled, and false when nobody
			// subscribes; the callers swallow the failure only when it is true.
			var args = new ConnectionEventArgs { BearerToken = CredentialContainer.Credentials != null ? CredentialContainer.Credentials.BearerToken : string.Empty, URL = uri };

			if (CannotConnect != null)
			{
				CannotConnect(this, args);
			}

			return args.Handled;
		}

		protected virtual void OnServiceVersionMismatch(string uri)
		{
			if (ServiceVersionMismatch != null)
			{
				ServiceVersionMismatch(this, new ConnectionEventArgs { BearerToken = CredentialContainer.Credentials != null ? CredentialContainer.Credentials.BearerToken : string.Empty, URL = uri });
			}
		}

		public void Call(ServiceDelegate<T> function, string endpointConfigurationName, string uri = null)
		{
			try
			{
				CallUnsafe(function, endpointConfigurationName, uri);
			}
			catch (ActionNotSupportedException e)
			{
				// ActionNotSupportedException derives from CommunicationException, so this clause
				// must stay first; the failure is logged, reported as a version mismatch and not
				// rethrown.
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				Logger.Error("Action Not Supported Exception", e);
				OnServiceVersionMismatch(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri);
			}
			catch (CommunicationException e)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				// A fault flagged InvalidSecurity in its code or subcode raises the
				// unauthenticated event, then still falls through to the cannot-connect handling
				// below.
				var fex = e as FaultException;

				if (fex != null)
				{

					if (fex.Code.Name == "InvalidSecurity" ||
						(fex.Code.SubCode != null && fex.Code.SubCode.Name == "InvalidSecurity"))
					{
						Logger.Error("Communication Exception", e);
						OnUnauthenticated(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri);

						// Only this exact message text becomes UnauthorizedAccessException, which
						// skips OnCannotConnect.
						if (e.Message == "The caller was not authenticated by the service.")
						{
							throw new UnauthorizedAccessException(e.Message);
						}
					}

				}
				Logger.Error("Communication Exception", e);

				// The target reported is the URL when one was given, else the endpoint name.
				if (!OnCannotConnect(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri))
				{
					throw;
				}
			}
			catch (UriFormatException)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				if (!OnCannotConnect(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri))
				{
					throw;
				}
			}
			catch (TimeoutException)
			{
				// Timeouts and all other exceptions abort the channel and propagate without
				// raising any event.
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				throw;
			}
			catch (Exception)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				throw;
			}
		}

		public async Task CallAsync(ServiceDelegateAsync<T> function, string endpointConfigurationName, string uri = null)
		{
			try
			{
				// Same handling as Call, except that an InvalidSecurity fault never becomes
				// UnauthorizedAccessException and always reaches OnCannotConnect.
				await CallUnsafeAsync(function, endpointConfigurationName, uri);
			}
			catch (ActionNotSupportedException e)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				Logger.Error("Action Not Supported Exception", e);
				OnServiceVersionMismatch(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri);
			}
			catch (CommunicationException e)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				var fex = e as FaultException;

				if (fex != null)
				{

					if (fex.Code.Name == "InvalidSecurity" ||
							(fex.Code.SubCode != null && fex.Code.SubCode.Name == "InvalidSecurity"))
					{
						Logger.Error("Communication Exception", e);
						OnUnauthenticated(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri);
					}

				}
				Logger.Error("Communication Exception", e);

				if (!OnCannotConnect(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri))
				{
					throw;
				}
			}
			catch (UriFormatException)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				if (!OnCannotConnect(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri))
				{
					throw;
				}
			}
			catch (TimeoutException)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				throw;
			}
			catch (Exception)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}

				throw;
			}
		}

		public void CallUnsafe(ServiceDelegate<T> function, string endpointConfigurationName, string uri = null)
		{
			// No events are raised here, so exceptions reach the caller after the pool entry is
			// cleared.
			CreateProxy(endpointConfigurationName, uri);
			try
			{
				_proxy.Open();
				function((T)_proxy);
				_proxy.Close();
			}
			catch (Exception e) when (!(e is FaultException))
			{
				// The service never answered: the pooled factory may be broken (Mono disposes its inner factory
				// when the channel is aborted), so the next call builds a new one.
				ClearChannelPool(endpointConfigurationName, string.IsNullOrWhiteSpace(uri) ? null : uri);
				throw;
			}
		}

		public async Task CallUnsafeAsync(ServiceDelegateAsync<T> function, string endpointConfigurationName, string uri = null)
		{
			CreateProxy(endpointConfigurationName, uri);
			try
			{
				_proxy.Open();
				await function((T)_proxy);
				_proxy.Close();
			}
			catch (Exception e) when (!(e is FaultException))
			{
				// As in CallUnsafe, a FaultException leaves the pooled factory in place because
				// the service did answer.
				ClearChannelPool(endpointConfigurationName, string.IsNullOrWhiteSpace(uri) ? null : uri);
				throw;
			}
		}

		public T OpenProxy(string endpointConfigurationName, string uri = null)
		{
			// HandleAsyncResult later closes or aborts this same channel, provided no other call
			// on this instance replaced _proxy in between.
			CreateProxy(endpointConfigurationName, uri);
			_proxy.Open();
			return (T)_proxy;
		}

		public void HandleAsyncResult(string endpointConfigurationName,
			string uri, AggregateException exception)
		{
			// A null exception means success, so the channel is closed normally.
			if (exception != null)
			{
				if (_proxy != null)
				{
					_proxy.Abort();
				}
				var cannotConnect = false;

				// Inner exceptions are checked in order. An InvalidSecurity fault raises the
				// unauthenticated event and is then rethrown. EndpointNotFoundException or
				// ProtocolException ends the loop quietly if a CannotConnect subscriber handled
				// it, else it is rethrown. An unhandled UriFormatException is skipped, and a
				// handled one ends the loop. Anything else is rethrown.
				foreach (var ex in exception.InnerExceptions)
				{
					var communEx = ex as CommunicationException;

					if (communEx != null)
					{
						var fex = ex as FaultException;

						if (fex != null && (fex.Code.Name == "InvalidSecurity" ||
							(fex.Code.SubCode != null && fex.Code.SubCode.Name == "InvalidSecurity")))
						{
							Logger.Error(ex, "Communication Exception");
							OnUnauthenticated(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri);
						}
						else if (ex is EndpointNotFoundException || ex is ProtocolException)
						{
							Logger.Error(ex, "Communication Exception");

							if (OnCannotConnect(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri))
							{
								cannotConnect = true;

								break;
							}
						}
						else
						{
							Logger.Error(communEx, "Communication Exception");
							throw ex;
						}
					}

					if (ex is UriFormatException)
					{
						if (!OnCannotConnect(string.IsNullOrEmpty(uri) ? endpointConfigurationName : uri))
						{
							continue;
						}

						cannotConnect = true;
						break;
					}

					throw ex;
				}

				// If no handled connection failure ended the loop, the whole AggregateException is
				// thrown.
				if (!cannotConnect)
				{
					throw exception;
				}
			}
			else
			{
				_proxy.Close();
			}
		}

		private string GetSvcName()
		{
			// Drops the first character of the contract's type name, so a contract type IOrders
			// gives "Orders.svc".
			return typeof(T).Name.Substring(1) + ".svc";
		}

		private void CreateProxy(string endpointConfigurationName, string uri)
		{
			System.Configuration.Configuration config;
			// The file is looked up in the folder of the assembly containing this class, not in
			// the working directory.
			var configurationFile = Path.Combine(System.IO.Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), "assemble.connections.config");

			if (System.IO.File.Exists(configurationFile))
			{
				if (_fileMap == null)
				{
					_fileMap = new System.Configuration.ExeConfigurationFileMap { ExeConfigFilename = configurationFile };
				}

				config = System.Configuration.ConfigurationManager.OpenMappedExeConfiguration(_fileMap, System.Configuration.ConfigurationUserLevel.None);

				if (String.IsNullOrWhiteSpace(uri))
				{
					_proxy =

						GetChannelFactory(endpointConfigurationName, () => CreateConfigurationChannelFactory(endpointConfigurationName, config, null)).CreateChannel()
							as IClientChannel;
				}
				else
				{
					_proxy =
						GetChannelFactory(endpointConfigurationName, () => CreateConfigurationChannelFactory(endpointConfigurationName, config,
							new EndpointAddress(new Uri(new Uri(uri), "/" + GetSvcName()).ToString())), uri).CreateChannel() as IClientChannel;
				}
			}
			else
			{
				Logger.Warn("Could not locate configuration file at {0}.  Loading from executing program configuration.", configurationFile);

				// The factory is constructed on every call here, while the lambda stores it in the
				// pool only when no usable pooled factory exists.
				ChannelFactory<T> channelFactory;
				if (String.IsNullOrWhiteSpace(uri))
				{
					channelFactory = new ChannelFactory<T>(endpointConfigurationName);
					_proxy = GetChannelFactory(endpointConfigurationName, () => channelFactory).CreateChannel() as IClientChannel;
				}
				else
				{
					channelFactory = new ChannelFactory<T>(endpointConfigurationName, new EndpointAddress(new Uri(new Uri(uri), "/" + GetSvcName()).ToString()));
					_proxy = GetChannelFactory(endpointConfigurationName,
						() => channelFactory,
						uri).CreateChannel() as IClientChannel;
				}
			}

			// The as cast yields null when the created channel does not implement IClientChannel.
			if (_proxy == null)
			{
				throw new ArgumentException("Unable to connect to service.");
			}
		}

		private static ChannelFactory<T> CreateConfigurationChannelFactory(string endpointConfigurationName, System.Configuration.Configuration config, EndpointAddress address)
		{
			try
			{
				return NewConfigurationChannelFactory(endpointConfigurationName, config, address);
			}
			catch (TypeLoadException)
			{
				// Mono's WCF has no ConfigurationChannelFactory: the endpoint and its binding are read from the same file.
				var serviceModel = ServiceModelSectionGroup.GetSectionGroup(config);
				// First throws InvalidOperationException when no endpoint or binding configuration
				// has the requested name.
				var endpoint = serviceModel.Client.Endpoints.Cast<ChannelEndpointElement>().First(e => e.Name == endpointConfigurationName);
				var bindings = serviceModel.Bindings[endpoint.Binding];
				// The binding type named by the section is created with its parameterless
				// constructor, then the named binding configuration is applied to it.
				var binding = (Binding)Activator.CreateInstance(bindings.BindingType);
				bindings.ConfiguredBindings.First(b => b.Name == endpoint.BindingConfiguration).ApplyConfiguration(binding);
				// Without an explicit address, the endpoint's configured address is used.
				return new ChannelFactory<T>(binding, address ?? new EndpointAddress(endpoint.Address));
			}
		}

		/// <summary>
		/// Kept in its own non-inlined method so that a missing ConfigurationChannelFactory type
		/// fails when this method is compiled, surfacing as TypeLoadException at the call inside
		/// the try above.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
		private static ChannelFactory<T> NewConfigurationChannelFactory(string endpointConfigurationName, System.Configuration.Configuration config, EndpointAddress address)
		{
			return new ConfigurationChannelFactory<T>(endpointConfigurationName, config, address);
		}

		private static ChannelFactory<T> GetChannelFactory(string endpointConfigurationName, CreateChannelFactoryDelegate factoryCreationMethod, string uri = null)
		{
			ChannelFactory<T> factory = null;

			var key = endpointConfigurationName + (String.IsNullOrWhiteSpace(uri) ? string.Empty : uri);

			// A pooled factory whose opening failed is replaced, not reused.
			if (!_channelPool.TryGetValue(key, out factory) || factory.State != CommunicationState.Created && factory.State != CommunicationState.Opened)
			{
				// The delegate runs only when the key is missing or the pooled factory is in any
				// state other than Created or Opened.
				factory = factoryCreationMethod();
				// All four timeouts are set to 24 hours, overriding any configured values.
				factory.Endpoint.Binding.OpenTimeout = new TimeSpan(0, 24, 0, 0);
				factory.Endpoint.Binding.CloseTimeout = new TimeSpan(0, 24, 0, 0);
				factory.Endpoint.Binding.SendTimeout = new TimeSpan(0, 24, 0, 0);
				factory.Endpoint.Binding.ReceiveTimeout = new TimeSpan(0, 24, 0, 0);

				var binding = factory.Endpoint.Binding as CustomBinding;

				if (binding != null)
				{
					// Cookies are enabled on each HTTP transport of a custom binding; other
					// binding types are left as configured.
					foreach (var trans in binding.Elements.FindAll<HttpTransportBindingElement>().Where(trans => trans != null))
					{
						trans.AllowCookies = true;
					}
				}

				// The inspector is added at most once per factory.
				if (!factory.Endpoint.EndpointBehaviors.Any(behavior => behavior is ClientMessageInspector))
				{
					factory.Endpoint.EndpointBehaviors.Add(new ClientMessageInspector());
				}

				// Overwrites any unusable factory stored under the same key.
				_channelPool[key] = factory;
			}

			return factory;
		}
	}
}

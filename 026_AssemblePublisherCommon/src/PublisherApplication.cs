/*
 * Once InitializeAssemblyResolution is called, it hooks the current AppDomain's AssemblyResolve
 * event so that an assembly the runtime cannot find is loaded from a same-named .dll beside the
 * assembly that defines the running subclass.
 */
using System;
using System.IO;
using System.Reflection;
using NLog;

namespace Assemble.Publisher.Common
{
	public class PublisherApplication
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		protected void InitializeAssemblyResolution()
		{
			AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
		}

		private Assembly ResolveAssembly(object sender, ResolveEventArgs args)
		{
			try
			{
				var name = new AssemblyName(args.Name);
				var fileInfo = new FileInfo(GetType().Assembly.Location);
				var path = Path.Combine(fileInfo.Directory!.FullName, name.Name + ".dll");

				if (File.Exists(path))
				{
					Logger.Info("Loading {0} from {1}", name, path);
					return Assembly.LoadFile(path);
				}
			}
            catch (Exception e)
            {
				Logger.Warn("Error resolving assembly '{0}' requested by '{1}'", args.Name, args.RequestingAssembly, e);
            }

			// Returning null tells the runtime this handler could not resolve the name.
			return null;
		}
	}
}

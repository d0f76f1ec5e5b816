using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using NLog;
using NLog.Targets;

namespace Assemble.Api.Logging
{
	/// <summary>
	/// Sends each log line to the named pipe of a <see cref="PipeTargetReceiver"/> in the process that started the host.
	/// </summary>
	public class PipeTarget : TargetWithLayout
	{
		private readonly string _pipeName;
		private StreamWriter _writer;

		public PipeTarget(string pipeName)
		{
			_pipeName = pipeName;
		}

		protected override void Write(LogEventInfo logEvent)
		{
			if (_writer == null)
			{
				var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out);
				pipe.Connect(5000);
				_writer = new StreamWriter(pipe) { AutoFlush = true };
			}
			_writer.WriteLine(RenderLogEvent(Layout, logEvent));
		}

		protected override void CloseTarget()
		{
			_writer?.Dispose();
			_writer = null;
			base.CloseTarget();
		}
	}

	/// <summary>
	/// Serves a named pipe (a new name when none is given) and logs every line a <see cref="PipeTarget"/> sends.
	/// </summary>
	public class PipeTargetReceiver
	{
		private static readonly Logger Logger = LogManager.GetLogger("Host");

		public PipeTargetReceiver(string name)
		{
			Name = name ?? "assemble-" + Guid.NewGuid().ToString("N");
			new Thread(Receive) { IsBackground = true }.Start();
		}

		public string Name { get; }

		private void Receive()
		{
			try
			{
				while (true)
				{
					using (var pipe = new NamedPipeServerStream(Name, PipeDirection.In))
					{
						pipe.WaitForConnection();
						using (var reader = new StreamReader(pipe))
						{
							string line;
							while ((line = reader.ReadLine()) != null)
								Logger.Info(line);
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Trace(ex, "Log pipe " + Name + " closed");
			}
		}
	}
}

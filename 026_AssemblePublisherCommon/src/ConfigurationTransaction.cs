/*
 * Guards a configuration file during a read or write: unless Commit or Rollback runs first,
 * disposing deletes the file, so a failed operation leaves no file behind.
 */
using System;
using System.IO;

namespace Assemble.Publisher.Common
{
	class ConfigurationTransaction : IDisposable
	{
		private readonly string _filepath;
		private bool _handled;

		public ConfigurationTransaction(string filepath)
		{
			_filepath = filepath ?? string.Empty;
		}

		public void Rollback()
		{
			if (_handled == false && File.Exists(_filepath))
			{
				// Remove the file; if it existed it was invalid
				File.Delete(_filepath);
			}
			// Once handled, later Rollback or Dispose calls leave the file alone.
			_handled = true;
		}

		public void Commit()
		{
			_handled = true;
		}

		#region IDisposable

		public void Dispose()
		{
			Rollback();
		}

		#endregion
	}
}

/*
 * Wraps an outgoing WCF message so that writing it also logs, at trace level, its size in
 * kilobytes under the writer's encoder. The message is buffered once; its parts come from a
 * buffered copy, and writing emits a second copy into a memory stream to measure it.
 */
using System;
using System.IO;
using System.ServiceModel.Channels;
using System.Text;
using System.Xml;
using NLog;

namespace Assemble.Wcf.Client
{
	public class SizeEmittingMessage : Message
	{
		private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
		private readonly Message _innerMessage;
		private readonly MessageBuffer _messageBuffer;

		public SizeEmittingMessage(Message innerMessage)
		{
			_innerMessage = innerMessage;
			// Reading a message consumes it, so the original is replaced by a copy from the
			// buffer, which can hand out further copies.
			_messageBuffer = _innerMessage.CreateBufferedCopy(Int32.MaxValue);
			_innerMessage = _messageBuffer.CreateMessage();
		}

		public override MessageHeaders Headers
		{
			get { return _innerMessage.Headers; }
		}

		public override MessageProperties Properties
		{
			get { return _innerMessage.Properties; }
		}

		public override bool IsEmpty
		{
			get { return _innerMessage.IsEmpty; }
		}

		public override MessageVersion Version
		{
			get { return _innerMessage.Version; }
		}

		public override bool IsFault
		{
			get { return _innerMessage.IsFault; }
		}

		protected override void OnWriteBodyContents(XmlDictionaryWriter writer)
		{
			_innerMessage.WriteBodyContents(writer);
		}

		protected override void OnWriteMessage(XmlDictionaryWriter writer)
		{
			base.OnWriteMessage(writer);
			writer.Flush();

			var testingMessage = _messageBuffer.CreateMessage();
			EmitEncoderSize(writer, testingMessage);
		}

		private static void EmitEncoderSize(XmlDictionaryWriter writer, Message message)
		{
			var testingStream = new MemoryStream();
			var encoderUsed = string.Empty;

			// The same writer is redirected to the memory stream through whichever initializer it
			// implements, and the label names that encoder; if none matches, the label stays
			// empty.
			if (writer is IXmlTextWriterInitializer)
			{
				((IXmlTextWriterInitializer)writer).SetOutput(testingStream, Encoding.UTF8, true);
				encoderUsed = "Text";
			}
			else if (writer is IXmlMtomWriterInitializer)
			{
				((IXmlMtomWriterInitializer)writer).SetOutput(testingStream, Encoding.UTF8, Int32.MaxValue, "", null, null, true, false);
				encoderUsed = "MTOM";
			}
			else if (writer is IXmlBinaryWriterInitializer)
			{
				((IXmlBinaryWriterInitializer)writer).SetOutput(testingStream, null, null, false);
				encoderUsed = "Binary";
			}

			message.WriteMessage(writer);
			writer.Flush();

			// Integer division rounds down, so 2,500 bytes are logged as 2.
			var size = testingStream.Position / 1024;
			Logger.Trace("Message size in KB = {0}, encoder utilized = {1}", size, encoderUsed);
		}
	}
}

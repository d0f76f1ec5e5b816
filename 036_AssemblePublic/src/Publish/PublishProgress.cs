/*
 * Tracks one publish run as a mutable progress record. Each step method updates the event, the
 * current model, document or category, or the counter, and then returns a shallow copy as a
 * snapshot for reporting. Fields a step does not touch carry over, so a snapshot taken after
 * NewCategory still names the current model and document.
 */
using System;

namespace Assemble.Public.Publish
{
    public class PublishProgress
    {
        public PublishEvent Event { get; set; }

        public string? CurrentModel { get; set; }

        public string? CurrentDocument { get; set; }

        public string? CurrentCategory { get; set; }

        /// <summary>
        /// A Maximum of 0 makes PercentComplete 0 instead of dividing by zero. With Maximum 40 and
        /// Value 10 it is 25.
        /// </summary>
        public double Maximum { get; set; }

        public double Value { get; set; }

        // value between 0 and 100
        public double PercentComplete => Maximum != 0 ? Value / Maximum * 100d : 0;

        public Exception? Error { get; set; }

        public PublishProgress Start()
        {
            Event = PublishEvent.StartPublish;
            // Start resets only Value; the names and any earlier Error stay from the previous run.
            Value = 0;
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress CreateModelVersion(string? modelName)
        {
            Event = PublishEvent.CreateModelVersion;
            CurrentModel = modelName;
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress NewDocument(string? sourceDocumentName)
        {
            Event = PublishEvent.PublishDocument;
            CurrentDocument = sourceDocumentName;
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress NewCategory(string? categoryName)
        {
            Event = PublishEvent.PublishCategory;
            CurrentCategory = categoryName;
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress NewObject()
        {
            Event = PublishEvent.PublishObject;
            // Value never passes Maximum, so extra objects leave progress at 100 percent.
            if (Value < Maximum)
            {
                Value++;
            }
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress Finalizing()
        {
            Event = PublishEvent.Finalizing;
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress Success()
        {
            Event = PublishEvent.PublishSuccessful;
            // Forcing Value to Maximum makes a successful snapshot report 100 percent, unless
            // Maximum is 0.
            Value = Maximum;
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress Failed(Exception error)
        {
            Event = PublishEvent.PublishFailed;
            Error = error;
            return (PublishProgress)MemberwiseClone();
        }

        public PublishProgress Canceled()
        {
            Event = PublishEvent.PublishCanceled;
            return (PublishProgress)MemberwiseClone();
        }
    }
}

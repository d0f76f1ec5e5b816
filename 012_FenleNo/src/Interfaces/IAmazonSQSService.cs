/*
 * Contract for creating queues, sending sheet work messages (message messageIndex of
 * totalMessages, by default 0 of 1) and reading typed queue messages.
 */
using System;
using System.Collections.Generic;


namespace FenleNo.Interfaces
{
    public interface IAmazonSQSService
    {
        string CreateQueue(string queueName);
        void SendSheetWorkMessage(Guid versionGuid, string sheetName, string s3BasePath, string callbackUrl, int totalMessages = 1, int messageIndex = 0);

        List<T> GetQueueMessages<T>(string queueUrl, int numberOfMessages) where T : class;
    }
}

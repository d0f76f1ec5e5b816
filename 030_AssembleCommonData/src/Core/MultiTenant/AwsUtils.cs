/*
 * Encrypts and decrypts strings with AWS KMS, turning UTF-8 plaintext into base64 ciphertext and
 * back. Each call creates and disposes its own KMS client for the given region. The sync wrappers
 * run the async methods on the thread pool and block on Result, so their failures arrive wrapped
 * in AggregateException, unlike the async forms. Errors from KMS are logged with their message and
 * rethrown.
 */
using Amazon;
using Amazon.KeyManagementService;
using Amazon.KeyManagementService.Model;
using Microsoft.Extensions.Logging;
using LoggerFactoryWrapper = Assemble.Public.Logging.LoggerFactoryWrapper;

using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace Assemble.Common.Data.Core.MultiTenant;

public static class AwsUtils
{
    private static readonly ILogger Logger = LoggerFactoryWrapper.GetCurrentClassLogger();

    public static string Decrypt(string base64String, RegionEndpoint region)
    {
        return Task.Run(async () => await DecryptAsync(base64String, region)).Result;
    }

    public static async Task<string> DecryptAsync(string base64String, RegionEndpoint region)
    {
        // Invalid base64 throws FormatException here, before the try, so that failure is not
        // logged.
        var decrypted = Convert.FromBase64String(base64String);

        try
        {
            using (var kms = new AmazonKeyManagementServiceClient(region))
            {
                // No key id is sent, so KMS has to identify the key from the ciphertext itself.
                var response = await kms.DecryptAsync(new DecryptRequest { CiphertextBlob = new MemoryStream(decrypted) });
                return Encoding.UTF8.GetString(response.Plaintext.ToArray());
            }
        }
        catch (Exception e)
        {
            Logger.LogError("Error encountered while decrypting string: " + e.Message);
            throw;
        }
    }

    public static string Encrypt(string plainText, string kmsKeyId, RegionEndpoint region)
    {
        return Task.Run(async () => await EncryptAsync(plainText, kmsKeyId, region)).Result;
    }

    public static async Task<string> EncryptAsync(string plainText, string kmsKeyId, RegionEndpoint region)
    {
        // A null plainText throws ArgumentNullException here, outside the try block, so it is not
        // logged.
        var toEncrypt = Encoding.UTF8.GetBytes(plainText);
        try
        {
            using (var kms = new AmazonKeyManagementServiceClient(region))
            {
                var response = await kms.EncryptAsync(new EncryptRequest { KeyId = kmsKeyId, Plaintext = new MemoryStream(toEncrypt) });
                // The base64 output is the form DecryptAsync takes, so decrypting it with the same
                // region returns the original text.
                return Convert.ToBase64String(response.CiphertextBlob.ToArray());
            }
        }
        catch (Exception e)
        {
            Logger.LogError("Error encountered while encrypting string: " + e.Message);
            throw;
        }
    }
}

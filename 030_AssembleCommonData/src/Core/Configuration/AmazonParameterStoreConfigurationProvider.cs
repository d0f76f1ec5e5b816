using Amazon.SimpleSystemsManagement.Model;
using Amazon.SimpleSystemsManagement;
using System;
using System.Net;

using System;

namespace Assemble.Common.Data.Core.Configuration;

public class AmazonParameterStoreConfigurationProvider : Assemble.Common.Data.Environment.CachingConfigurationProvider
{
    /// <summary>
    /// Static, so every construction overwrites the URI used by all instances.
    /// </summary>
    static Uri EnvironmentConfig { get; set; }

    public AmazonParameterStoreConfigurationProvider()
    {
        var env = System.Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");
        var region = System.Environment.GetEnvironmentVariable("AWS_REGION");
        var url = $"aws://{region}/{env}/";
        EnvironmentConfig = new Uri(url);
    }
    protected override TimeSpan DefaultCacheTime => TimeSpan.FromMinutes(5);

    protected override string? RetrieveValue(string name)
    {
        using (var smClient = EnvironmentServiceFactory.CreateSimpleSystemsManagementClient(EnvironmentConfig))
        {
            // With ASPNETCORE_ENVIRONMENT set to Production and name DbHost, the request is for
            // /assemble/Production/DbHost, decrypted if stored encrypted.
            try
            {
                // This blocks on the async call, and failures surface as their original
                // exception types.
                var response = smClient.GetParameterAsync(new GetParameterRequest { Name =  "/assemble/" + EnvironmentServiceFactory.GetPath(EnvironmentConfig) + '/' + name, WithDecryption = true}).GetAwaiter().GetResult();
                // A non-OK status becomes an exception that the catch below does not handle, so
                // only ParameterNotFoundException yields null.
                if(response.HttpStatusCode != HttpStatusCode.OK)
                    throw new ArgumentOutOfRangeException($"Unable to locate setting for {name} - {response.HttpStatusCode}");

                return response.Parameter.Value;
            }
            catch (ParameterNotFoundException)
            {
                return null;
            }
        }
    }
}

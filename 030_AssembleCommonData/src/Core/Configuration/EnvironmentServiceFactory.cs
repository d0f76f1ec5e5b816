/*
 * Turns a URI into AWS client settings. The scheme names the service type, the host is the
 * region's system name, the path is an unescaped string without outer slashes, and optional user
 * info supplies credentials. Both client factories first check the scheme. They pass explicit
 * credentials when user info yields some; otherwise they give only the region, so the SDK's
 * default credential lookup applies.
 */
using System;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.S3;
using Amazon.SimpleSystemsManagement;

namespace Assemble.Common.Data.Core.Configuration;

public static class EnvironmentServiceFactory
{
    public static string GetType(Uri uri) => uri.Scheme;
    public static RegionEndpoint GetAwsRegion(Uri uri) => RegionEndpoint.GetBySystemName(uri.Host);
    public static string GetPath(Uri uri) => uri.GetComponents(UriComponents.Path, UriFormat.Unescaped).Trim('/');

    public static AWSCredentials GetCredentials(Uri uri)
    {
        string? userInfo = uri.GetComponents(UriComponents.UserInfo, UriFormat.SafeUnescaped);

        // user:secret gives basic credentials, and a single name is looked up as a stored profile.
        // Any other shape, or an unknown profile, returns null.
        if (!string.IsNullOrEmpty(userInfo))
        {
            var parts = userInfo.Split(':');
            // Splits on every colon, so a secret that contains a colon yields more than two parts
            // and falls through to null.
            if (parts.Length == 2)
                return new BasicAWSCredentials(parts[0], parts[1]);
            if (parts.Length == 1)
            {
                var chain = new CredentialProfileStoreChain();
                if (chain.TryGetAWSCredentials(parts[0], out var credentials))
                    return credentials;
            }
        }

        return null;
    }

    private static void ValidateUriType(Uri uri, string type)
    {
        if(!string.Equals(GetType(uri), type, StringComparison.InvariantCultureIgnoreCase))
            throw new ArgumentOutOfRangeException(nameof(uri), uri, "Incorrect type on config url, expected '" + type + "://'");
    }

    public static AmazonSimpleSystemsManagementClient CreateSimpleSystemsManagementClient(Uri awsEnvironmentUri)
    {
        ValidateUriType(awsEnvironmentUri, "aws");
        var credentials = GetCredentials(awsEnvironmentUri);
        var region = GetAwsRegion(awsEnvironmentUri);

        return credentials != null ? new AmazonSimpleSystemsManagementClient(credentials, region) : new AmazonSimpleSystemsManagementClient(region);
    }

    public static AmazonS3Client CreateS3Client(Uri awsS3Uri)
    {
        ValidateUriType(awsS3Uri, "s3");
        var credentials = GetCredentials(awsS3Uri);
        var region = GetAwsRegion(awsS3Uri);

        return credentials != null ? new AmazonS3Client(credentials, region) : new AmazonS3Client(region);
    }
}

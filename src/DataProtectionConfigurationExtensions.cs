using System;
using Autofac;
using Microsoft.AspNetCore.DataProtection;
using Microsoft.AspNetCore.DataProtection.KeyManagement;
using Microsoft.AspNetCore.DataProtection.XmlEncryption;
using Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Hooks Data Protection key storage to the Autofac container. Only non-Windows hosts get the file
/// repository.
/// </summary>
internal static class DataProtectionConfigurationExtensions
{
    public static void AddAutofacKeyRepository(this IServiceCollection collection, IContainer autofac)
    {
        // Encryptor is unsupported on linux systems, causing errors like this:
        // An exception occurred while unprotecting the payload for cookie '.AspNetCore.Identity.Application'.
        //   System.Security.Cryptography.CryptographicException: Key ring with default key ID '...' was not found.
        // So, disabling encryptor for non-windows systems
        if (OperatingSystem.IsWindows())
        {
            // On Windows the default key handling is left as it is.
            return;
        }

        void Configure(KeyManagementOptions options)
        {
            // Key XML reaches the repository unencrypted here; FileXmlRepository encrypts it with
            // XmlCipher before writing.
            options.XmlEncryptor = new NullXmlEncryptor();
            // Resolved from the container when options are built, so FileXmlRepository must be
            // registered there.
            options.XmlRepository = autofac.Resolve<FileXmlRepository>();
        }

        collection
            .AddDataProtection()
            .AddKeyManagementOptions(Configure);
    }
}

/*
 * Base class for remote CA signing. Subclasses implement three CA calls, and RequestSignatureAsync
 * runs them in order: fetch the signer's certificate, start a transaction, then poll every 3
 * seconds until a signature arrives or the configured timeout passes. BuildCms then wraps the raw
 * signature and certificate in DER-encoded CMS SignedData. Each public call reads the provider's
 * configuration by ProviderName and builds an HttpClient on its BaseUrl.
 */
using System.Formats.Asn1;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Abstractions.Exceptions;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.Signing.Providers;

/// <summary>
/// What VNPT SmartCA and Viettel MySign share: the CA's configuration (LocalSigningConfigProvider), sending the hash,
/// polling until the signer approves on the phone, and packing the CA's raw signature with its certificate into CMS.
/// </summary>
public abstract class RemoteCaSignatureProvider : ISignatureProvider
{
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalSigningConfigProvider _configProvider;

    protected RemoteCaSignatureProvider(IHttpClientFactory httpClientFactory, ILocalSigningConfigProvider configProvider)
    {
        _httpClientFactory = httpClientFactory;
        _configProvider = configProvider;
    }

    public abstract string ProviderName { get; }
    public abstract string DisplayName { get; }

    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Any HTTP response counts as reachable, whatever its status. No configuration, a network
    /// error or a timeout gives false, while cancellation through the caller's token still throws.
    /// </summary>
    public async Task<bool> PingAsync(CancellationToken ct = default)
    {
        var config = await _configProvider.GetConfigAsync(ProviderName, ct);
        if (config == null) return false;
        try
        {
            using var response = await CreateClient(config).GetAsync(string.Empty, ct);
            return true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return false;
        }
    }

    public async Task<SignatureResult> RequestSignatureAsync(SignatureRequest request, CancellationToken ct = default)
    {
        // Missing configuration throws before any network call.
        var config = await _configProvider.GetConfigAsync(ProviderName, ct)
            ?? throw new SignatureProviderException(ProviderName,
                $"{DisplayName} is not configured on this computer: set its Base URL, Client ID and Client Secret in Settings > Digital Signing.");
        var client = CreateClient(config);

        try
        {
            // The certificate comes first because StartSigningAsync takes it and the result is
            // built from it.
            var certificate = await GetCertificateAsync(client, config, request.SignerCaIdentifier, ct);
            var transactionId = await StartSigningAsync(client, config, request, certificate, ct);

            // The deadline is checked only after a poll returns null. With a 5-minute timeout that
            // allows roughly 100 polls at 3 seconds, plus request time.
            var deadline = DateTime.UtcNow.AddMinutes(config.TimeoutMinutes);
            byte[]? signature;
            while ((signature = await GetSignatureAsync(client, config, transactionId, ct)) == null)
            {
                if (DateTime.UtcNow >= deadline)
                    throw new SignatureProviderException(ProviderName, $"The signer did not approve transaction {transactionId} within {config.TimeoutMinutes} minutes.");
                await Task.Delay(PollInterval, ct);
            }

            return new SignatureResult
            {
                SignatureBytes = BuildCms(request.DocumentHash, signature, certificate),
                CertificateThumbprint = certificate.Thumbprint,
                IssuerName = certificate.Issuer,
                SignerName = certificate.GetNameInfo(X509NameType.SimpleName, false),
                SignedAt = DateTime.UtcNow,
                TransactionId = transactionId
            };
        }
        catch (HttpRequestException ex)
        {
            // Only network errors are wrapped. The timeout exception, cancellation and other
            // exceptions from subclasses pass through unchanged.
            throw new SignatureProviderException(ProviderName, $"{DisplayName} could not be reached: {ex.Message}", ex);
        }
    }

    protected abstract Task<X509Certificate2> GetCertificateAsync(HttpClient client, LocalSigningConfig config, string signerId, CancellationToken ct);

    /// <summary>Sends the hash to be signed and returns the CA's transaction id.</summary>
    protected abstract Task<string> StartSigningAsync(HttpClient client, LocalSigningConfig config, SignatureRequest request, X509Certificate2 certificate, CancellationToken ct);

    /// <summary>The raw signature once the signer has approved, null while waiting.</summary>
    protected abstract Task<byte[]?> GetSignatureAsync(HttpClient client, LocalSigningConfig config, string transactionId, CancellationToken ct);

    private HttpClient CreateClient(LocalSigningConfig config)
    {
        // Every provider uses this same named client. BaseAddress is set from the configuration on
        // each call, and a malformed BaseUrl throws.
        var client = _httpClientFactory.CreateClient("VnptSmartCaProvider");
        client.BaseAddress = new Uri(config.BaseUrl);
        return client;
    }

    /// <summary>
    /// CMS SignedData (RFC 5652), detached, without signed attributes: the CA's RSA signature is over the SHA-256 document hash itself.
    /// </summary>
    public static byte[] BuildCms(byte[] documentHash, byte[] signature, X509Certificate2 certificate)
    {
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            // ContentInfo: the signedData content type, then its content inside an explicit [0]
            // tag.
            writer.WriteObjectIdentifier("1.2.840.113549.1.7.2");
            using (writer.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0)))
            using (writer.PushSequence())
            {
                // SignedData version 1, then the digestAlgorithms set holding SHA-256.
                writer.WriteInteger(1);
                using (writer.PushSetOf()) WriteAlgorithm(writer, "2.16.840.1.101.3.4.2.1");
                // The encapsulated content has only the id-data type and no eContent, which makes
                // the signature detached.
                using (writer.PushSequence()) writer.WriteObjectIdentifier("1.2.840.113549.1.7.1");
                // The certificate goes into the [0] certificates set as raw DER.
                using (writer.PushSetOf(new Asn1Tag(TagClass.ContextSpecific, 0))) writer.WriteEncodedValue(certificate.RawData);
                using (writer.PushSetOf())
                using (writer.PushSequence())
                {
                    // SignerInfo version 1 identifies the signer by issuer name and serial number,
                    // written next.
                    writer.WriteInteger(1);
                    using (writer.PushSequence())
                    {
                        writer.WriteEncodedValue(certificate.IssuerName.RawData);
                        writer.WriteInteger(certificate.SerialNumberBytes.Span);
                    }
                    // SHA-256 digest algorithm, then rsaEncryption as signature algorithm, then
                    // the CA's raw signature as an OCTET STRING.
                    WriteAlgorithm(writer, "2.16.840.1.101.3.4.2.1");
                    WriteAlgorithm(writer, "1.2.840.113549.1.1.1");
                    writer.WriteOctetString(signature);
                }
            }
        }
        return writer.Encode();
    }

    /// <summary>
    /// Writes an AlgorithmIdentifier with an explicit NULL parameter.
    /// </summary>
    private static void WriteAlgorithm(AsnWriter writer, string oid)
    {
        using (writer.PushSequence())
        {
            writer.WriteObjectIdentifier(oid);
            writer.WriteNull();
        }
    }
}

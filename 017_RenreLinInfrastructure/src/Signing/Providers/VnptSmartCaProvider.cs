/*
 * Gets a signer's certificate from VNPT SmartCA, submits a document hash for signing and reads
 * back the signature, in the three steps a RemoteCaSignatureProvider overrides. It keeps no state
 * between calls: the signing request sends sp_id/sp_password and the signer's user_id again, and
 * names the certificate by its serial number. PostAsync unwraps the response's data member, so
 * every caller reads its fields from there.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Abstractions.Exceptions;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.Signing.Providers;

/// <summary>
/// VNPT SmartCA remote signing: ClientId/ClientSecret are the service provider's sp_id/sp_password,
/// the signer is identified by the user_id registered with SmartCA (phone or ID number).
/// </summary>
public class VnptSmartCaProvider : RemoteCaSignatureProvider
{
    public VnptSmartCaProvider(IHttpClientFactory httpClientFactory, ILocalSigningConfigProvider configProvider)
        : base(httpClientFactory, configProvider)
    {
    }

    public override string ProviderName => "VNPT";
    public override string DisplayName => "VNPT SmartCA";

    protected override async Task<X509Certificate2> GetCertificateAsync(HttpClient client, LocalSigningConfig config, string signerId, CancellationToken ct)
    {
        // Each request gets a fresh transaction_id, and the "N" format writes it as 32 hex digits
        // with no hyphens.
        var data = await PostAsync(client, "v1/credentials/get_certificate", new JsonObject
        {
            ["sp_id"] = config.ClientId,
            ["sp_password"] = config.ClientSecret,
            ["user_id"] = signerId,
            ["serial_number"] = "",
            ["transaction_id"] = Guid.NewGuid().ToString("N")
        }, ct);
        // Only the user's first certificate is used. If the list is missing or empty, or the entry
        // has no cert_data, the lookup throws.
        var certData = data?["user_certificates"]?.AsArray().FirstOrDefault()?["cert_data"]?.GetValue<string>()
            ?? throw new SignatureProviderException(ProviderName, $"VNPT SmartCA has no certificate for '{signerId}'.");
        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certData));
    }

    protected override async Task<string> StartSigningAsync(HttpClient client, LocalSigningConfig config, SignatureRequest request, X509Certificate2 certificate, CancellationToken ct)
    {
        // time_stamp is local time as 14 digits, from the year down to the seconds. The hash goes
        // as lowercase hex at two digits per byte, so a 32-byte hash becomes 64 characters.
        var data = await PostAsync(client, "v1/signatures/sign", new JsonObject
        {
            ["sp_id"] = config.ClientId,
            ["sp_password"] = config.ClientSecret,
            ["user_id"] = request.SignerCaIdentifier,
            ["transaction_id"] = Guid.NewGuid().ToString("N"),
            ["transaction_desc"] = $"Sign {request.DocumentName}",
            ["serial_number"] = certificate.SerialNumber,
            ["time_stamp"] = DateTime.Now.ToString("yyyyMMddHHmmss"),
            ["sign_files"] = new JsonArray(new JsonObject
            {
                ["data_to_be_signed"] = Convert.ToHexString(request.DocumentHash).ToLowerInvariant(),
                ["doc_id"] = request.DocumentName,
                ["file_type"] = "pdf",
                ["sign_type"] = "hash"
            })
        }, ct);
        // The transaction id returned by SmartCA is what gets polled, not the GUID sent in the
        // request.
        return data?["transaction_id"]?.GetValue<string>()
            ?? throw new SignatureProviderException(ProviderName, "VNPT SmartCA returned no transaction id.");
    }

    protected override async Task<byte[]?> GetSignatureAsync(HttpClient client, LocalSigningConfig config, string transactionId, CancellationToken ct)
    {
        // The transaction id travels in the path, and the body is an empty JSON object.
        var data = await PostAsync(client, $"v1/signatures/sign/{transactionId}/status", new JsonObject(), ct);
        var value = data?["signatures"]?.AsArray().FirstOrDefault()?["signature_value"]?.GetValue<string>();
        return string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
    }

    private async Task<JsonNode?> PostAsync(HttpClient client, string path, JsonObject body, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(path, body, ct);
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        // A call fails on a non-success HTTP status or on a body status_code other than 200. A
        // body without status_code counts as 200.
        if (!response.IsSuccessStatusCode || (json?["status_code"]?.GetValue<int>() ?? 200) != 200)
            throw new SignatureProviderException(ProviderName, $"VNPT SmartCA refused the request: {json?["message"] ?? response.ReasonPhrase}");
        // Returns only the data member, which is null if the body has none.
        return json?["data"];
    }
}

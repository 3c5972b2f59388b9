/*
 * Gets a signer's certificate from Viettel MySign, asks the service to sign a document hash and
 * reads back the signature, in the three steps a RemoteCaSignatureProvider overrides. The
 * certificate lookup logs in first, puts the returned token on the HttpClient as a bearer header,
 * and keeps the signer's credential_id in _credentialIds. Signing sends that credential_id, so it
 * needs an earlier certificate lookup for the same signer on the same instance. Every request goes
 * through PostAsync, which turns a refused request into a SignatureProviderException.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using RenreLin.Signing.Abstractions;
using RenreLin.Signing.Abstractions.Exceptions;
using RenreLin.Signing.Abstractions.Models;

namespace RenreLin.Signing.Providers;

/// <summary>
/// Viettel MySign remote signing: ClientId/ClientSecret are the application's credentials,
/// the signer is identified by the user_id registered with MySign (ID number).
/// </summary>
public class ViettelMySignProvider : RemoteCaSignatureProvider
{
    /// <summary>
    /// Maps each signer's user_id to the credential_id found by the last certificate lookup for
    /// that signer, so looking up the same signer again replaces the entry.
    /// </summary>
    private readonly Dictionary<string, string> _credentialIds = new();

    public ViettelMySignProvider(IHttpClientFactory httpClientFactory, ILocalSigningConfigProvider configProvider)
        : base(httpClientFactory, configProvider)
    {
    }

    public override string ProviderName => "VIETTEL";
    public override string DisplayName => "Viettel MySign";

    protected override async Task<X509Certificate2> GetCertificateAsync(HttpClient client, LocalSigningConfig config, string signerId, CancellationToken ct)
    {
        var login = await PostAsync(client, "vtss/service/ras/v1/login", new JsonObject
        {
            ["client_id"] = config.ClientId,
            ["client_secret"] = config.ClientSecret,
            ["user_id"] = signerId
        }, ct);
        // Later requests made through this same client carry the token. A login response without
        // access_token stops here with an exception.
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer",
            login?["access_token"]?.GetValue<string>() ?? throw new SignatureProviderException(ProviderName, "Viettel MySign returned no access token."));

        var certificates = await PostAsync(client, "vtss/service/certificates/info", new JsonObject
        {
            ["client_id"] = config.ClientId,
            ["client_secret"] = config.ClientSecret,
            ["user_id"] = signerId,
            ["certificates"] = "chain"
        }, ct);
        // Only the first credential listed for the user is used, and an empty array gives the
        // no-certificate exception.
        var credential = certificates?.AsArray().FirstOrDefault()
            ?? throw new SignatureProviderException(ProviderName, $"Viettel MySign has no certificate for '{signerId}'.");
        _credentialIds[signerId] = credential["credential_id"]!.GetValue<string>();
        // The first entry of the returned chain is taken as the signer's own certificate and
        // decoded from base64.
        return X509CertificateLoader.LoadCertificate(Convert.FromBase64String(credential["cert"]!["certificates"]![0]!.GetValue<string>()));
    }

    protected override async Task<string> StartSigningAsync(HttpClient client, LocalSigningConfig config, SignatureRequest request, X509Certificate2 certificate, CancellationToken ct)
    {
        // Throws KeyNotFoundException if GetCertificateAsync has not run for this
        // SignerCaIdentifier. The document name is sent as both id and name, and exactly one
        // base64 hash goes with num_signatures = 1.
        var data = await PostAsync(client, "vtss/service/signHash", new JsonObject
        {
            ["client_id"] = config.ClientId,
            ["client_secret"] = config.ClientSecret,
            ["credential_id"] = _credentialIds[request.SignerCaIdentifier],
            ["num_signatures"] = 1,
            ["documents"] = new JsonArray(new JsonObject { ["document_id"] = request.DocumentName, ["document_name"] = request.DocumentName }),
            ["hash"] = new JsonArray(Convert.ToBase64String(request.DocumentHash)),
            ["hash_algorithm"] = "2.16.840.1.101.3.4.2.1",
            ["sign_algorithm"] = "1.2.840.113549.1.1.1",
            ["async"] = 1
        }, ct);
        // Only a transaction id comes back here, and GetSignatureAsync later uses it to fetch the
        // signature.
        return data?["transactionId"]?.GetValue<string>()
            ?? throw new SignatureProviderException(ProviderName, "Viettel MySign returned no transaction id.");
    }

    protected override async Task<byte[]?> GetSignatureAsync(HttpClient client, LocalSigningConfig config, string transactionId, CancellationToken ct)
    {
        var data = await PostAsync(client, "vtss/service/requests/status", new JsonObject { ["transactionId"] = transactionId }, ct);
        // Takes the first string under signatures. A missing or empty value gives null rather than
        // an error.
        var value = data?["signatures"]?.AsArray().FirstOrDefault()?.GetValue<string>();
        return string.IsNullOrEmpty(value) ? null : Convert.FromBase64String(value);
    }

    private async Task<JsonNode?> PostAsync(HttpClient client, string path, JsonObject body, CancellationToken ct)
    {
        using var response = await client.PostAsJsonAsync(path, body, ct);
        // The body is parsed before the status check so that a refusal can quote its message
        // field, but a body that is not JSON makes Parse throw instead.
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct));
        if (!response.IsSuccessStatusCode)
            throw new SignatureProviderException(ProviderName, $"Viettel MySign refused the request: {json?["message"] ?? response.ReasonPhrase}");
        return json;
    }
}

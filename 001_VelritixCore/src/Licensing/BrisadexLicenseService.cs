/*
 * Checks whether this machine holds a valid product license and records it. It accepts either a
 * signed offline key or a one-time code that a license server exchanges for a signed key. Every
 * successful path goes through VerifyKey, which splits a prefixed key into a Base64Url JSON
 * payload and an ECDSA signature, checks the signature against the embedded public key, then
 * checks product, machine binding and expiry. ActivateKey saves a key only when it verifies. The
 * online path also keeps the code in a second file, which CheckOnlineRevocationAsync later sends
 * to the server. GetMachineId supplies the identity that keys are bound to.
 */
using System.Buffers;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Velritix.Core.Licensing;

/// <summary>Lisans JSON yapısı.</summary>
public sealed class LicensePayload
{
    /// <summary>
    /// These defaults apply only to properties missing from the JSON; Product must equal
    /// ProductCode, ignoring case, or VerifyKey rejects the key.
    /// </summary>
    public string Product { get; set; } = "VELRITIX";
    public string Edition { get; set; } = "Pro";
    public string Owner { get; set; } = "Brisadex";
    public string Email { get; set; } = string.Empty;
    /// <summary>
    /// An empty MachineId leaves the key unbound, so VerifyKey accepts it on any machine; otherwise
    /// it is compared after NormalizeMachineId.
    /// </summary>
    public string MachineId { get; set; } = string.Empty;
    public string IssuedUtc { get; set; } = string.Empty;
    /// <summary>
    /// Parsed with round-trip handling and converted to UTC; empty or unparseable text makes the
    /// license open-ended.
    /// </summary>
    public string ExpiresUtc { get; set; } = string.Empty;
}

/// <summary>Aktivasyon sonuç durumu.</summary>
public sealed class LicenseStatus
{
    public bool IsActivated { get; set; }
    public bool IsValid { get; set; }
    public Models.LicenseEdition Edition { get; set; }
    public string OwnerName { get; set; } = "Lisanssız";
    public string Email { get; set; } = string.Empty;
    public string LicenseKey { get; set; } = string.Empty;
    public string StatusText { get; set; } = string.Empty;
    public DateTime? ExpiresAtUtc { get; set; }
    /// <summary>
    /// Holds 99999 for licenses without an expiry date; otherwise it holds the days left, rounded
    /// up and at least 1.
    /// </summary>
    public int DaysRemaining { get; set; }
    public string MachineId { get; set; } = string.Empty;
}

/// <summary>
/// VELRITIX lisanslama sistemi.
/// ECDSA P-256 imzalı anahtar ve lisans sunucusu üzerinden aktivasyon / iptal kontrolü desteği.
/// </summary>
public sealed class BrisadexLicenseService
{
    // ECDSA P-256 açık anahtarı
    public const string PublicKeyPem = """
    -----BEGIN PUBLIC KEY-----
    MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAELD9ZgGDjR2xENJ6PF1YORVBESV1k
    3tJBWvYIxjCbhAU4miAXRfqbrt0sAMWerqyoehp34vU8thg6NzY94X3w/g==
    -----END PUBLIC KEY-----
    """;

    public const string ProductCode = "VELRITIX";
    public const string AppVersion = "1.4.0";
    public const string LicenseServerBaseUrl = "https://lisans.example";
    /// <summary>
    /// The activate endpoint exchanges a one-time code for a signed key; the verify endpoint
    /// reports whether a stored code has been revoked.
    /// </summary>
    public const string ActivateEndpointUrl = LicenseServerBaseUrl + "/api/activate.php";
    public const string VerifyEndpointUrl = LicenseServerBaseUrl + "/api/verify.php";

    // Paylaşılan statik HttpClient — her çağrı için ayrı soket açılmıyor.
    private static readonly HttpClient LicenseHttp = CreateHttpClient();
    /// <summary>
    /// The 15-second timeout surfaces as TaskCanceledException, which ActivateOnlineAsync maps to
    /// its timeout message.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        var c = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"BrisadexDownloadManager/{AppVersion}");
        return c;
    }

    private readonly string _licenseFile;
    private readonly string _activationCodeFile;

    public BrisadexLicenseService()
    {
        _licenseFile = AppPaths.LicensePath;
        // The code file sits beside the license file, so RemoveLicense and the online paths handle
        // both in one directory.
        _activationCodeFile = Path.Combine(Path.GetDirectoryName(_licenseFile)!, "license_code.dat");
    }

    // ---- Dosya sistemi I/O ----

    /// <summary>Cihazda saklanan tek kullanımlık aktivasyon kodunu okur.</summary>
    public string GetStoredActivationCode()
    {
        // Any read error yields an empty string, which CheckOnlineRevocationAsync treats as having
        // no code, so it skips the server call.
        try { return File.Exists(_activationCodeFile) ? File.ReadAllText(_activationCodeFile, Encoding.UTF8).Trim() : string.Empty; }
        catch { return string.Empty; }
    }

    /// <summary>Donanım Parmak İzi (MachineId) belirler - Registry tabanlı (Yönetici yetkisi gerektirmez).</summary>
    public static string GetMachineId()
    {
        // Both parts stay empty off Windows or on a registry error, leaving only the processor
        // count and the constant suffix in the hash.
        string md = string.Empty;
        string bb = string.Empty;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                // Opening the 64-bit view makes a 32-bit process read the real key rather than the
                // redirected one.
                using var regKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                md = regKey?.GetValue("MachineGuid")?.ToString() ?? string.Empty;

                using var biosKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey("HARDWARE\\DESCRIPTION\\System\\BIOS");
                string bVendor = biosKey?.GetValue("BaseBoardManufacturer")?.ToString() ?? string.Empty;
                string bSku = biosKey?.GetValue("BaseBoardProduct")?.ToString() ?? string.Empty;
                // Missing values give empty parts, so "|" results when both are absent.
                bb = $"{bVendor}|{bSku}";
            }
        }
        catch { }

        // Any change in the GUID, the board strings or the logical processor count yields a
        // different ID, and keys bound to the old ID then fail VerifyKey.
        string raw = $"{md}|{bb}|{Environment.ProcessorCount}|BRISADEX-VELRITIX-HW-V1";
        byte[] hashBytes = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
        // Only the first 16 uppercase hex characters, that is 8 bytes of the hash, are kept.
        string hexStr = Convert.ToHexString(hashBytes)[..16];
        // The characters are grouped 4-4-4-4, so 0123456789ABCDEF becomes 0123-4567-89AB-CDEF.
        return $"{hexStr[..4]}-{hexStr.Substring(4, 4)}-{hexStr.Substring(8, 4)}-{hexStr.Substring(12, 4)}";
    }

    /// <summary>MachineId'yi karşılaştırma için normalize eder (tire/boşluk kaldırır).</summary>
    private static string NormalizeMachineId(string? id)
        => (id ?? string.Empty).Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();

    /// <summary>Mevcut lisans durumunu cihazdan doğrular.</summary>
    public LicenseStatus GetCurrentStatus()
    {
        // The ID is computed first so that the unlicensed result also carries it.
        string mid = GetMachineId();
        if (File.Exists(_licenseFile))
        {
            try
            {
                string content = File.ReadAllText(_licenseFile, Encoding.UTF8).Trim();
                // A stored key is re-verified on each call, so expiry and machine binding are
                // rechecked. An empty file or a read error falls through to the unactivated
                // status.
                if (!string.IsNullOrWhiteSpace(content))
                    return VerifyKey(content, mid);
            }
            catch { }
        }

        return new LicenseStatus
        {
            IsActivated = false,
            IsValid = false,
            Edition = Models.LicenseEdition.Unlicensed,
            OwnerName = "Etkinleştirilmedi",
            MachineId = mid,
            StatusText = "Lisans gerekli — Tek kullanımlık lisans kodunuzu girip etkinleştirin."
        };
    }

    // ---- Anahtar Girişi ----

    public LicenseStatus ActivateKey(string rawKey)
    {
        // Null becomes empty, and VerifyKey rejects an empty key.
        string key = (rawKey ?? string.Empty).Trim();
        var status = VerifyKey(key, GetMachineId());
        // Only a verified key is written, overwriting the file in UTF-8 without a BOM. An invalid
        // key leaves any existing license file untouched.
        if (status.IsValid && status.IsActivated)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_licenseFile)!);
            File.WriteAllText(_licenseFile, key, new UTF8Encoding(false));
        }
        return status;
    }

    /// <summary>
    /// Hem imzalı çevrimdışı anahtarı hem de tek kullanımlık lisans kodunu destekleyen akıllı aktivasyon.
    /// </summary>
    public async Task<LicenseStatus> ActivateSmartAsync(string rawInput, CancellationToken ct = default)
    {
        string input = (rawInput ?? string.Empty).Trim();
        string mid = GetMachineId();

        // Blank input returns early, touching neither files nor the network.
        if (string.IsNullOrWhiteSpace(input))
        {
            return new LicenseStatus
            {
                IsActivated = false,
                IsValid = false,
                Edition = Models.LicenseEdition.Unlicensed,
                MachineId = mid,
                StatusText = "Lütfen geçerli bir lisans kodu girin."
            };
        }

        // 1. İmzalı VELRITIX- prefixli çevrimdışı anahtarı kontrol et
        if (IsOfflineSignedKey(input))
        {
            // Input with the prefix and a dot is verified locally. Input without a dot goes to the
            // server even when it carries the prefix.
            var local = ActivateKey(input);
            // With the stored code removed, later revocation checks return early instead of
            // contacting the server.
            if (local.IsValid && local.IsActivated)
            {
                // Çevrimdışı kalıcı lisans — saklanan tek kullanımlık kodu sil
                try { if (File.Exists(_activationCodeFile)) File.Delete(_activationCodeFile); } catch { }
            }
            // A failed offline key is returned as it is, without trying the server.
            return local;
        }

        // 2. Tek kullanımlık lisans kodunu VELRITIX sunucusuna doğrula
        return await ActivateOnlineAsync(input, ct).ConfigureAwait(false);
    }

    /// <summary>Tek kullanımlık VELRITIX-XXXX-XXXX-XXXX-XXXX kodunu VELRITIX Lisans sunucusuna doğrular.</summary>
    public async Task<LicenseStatus> ActivateOnlineAsync(string rawCode, CancellationToken ct = default)
    {
        string mid = GetMachineId();
        // Spaces are removed and letters uppercased, so " ab12 cd34 " becomes "AB12CD34"; hyphens
        // stay.
        string normalizedCode = (rawCode ?? string.Empty).Replace(" ", "").Trim().ToUpperInvariant();

        var fail = new LicenseStatus
        {
            IsActivated = false,
            IsValid = false,
            Edition = Models.LicenseEdition.Unlicensed,
            MachineId = mid,
            StatusText = "Lisans doğrulanamadı."
        };

        // A length outside 8 to 48 after normalization fails before any request is sent.
        if (normalizedCode.Length < 8 || normalizedCode.Length > 48)
        {
            fail.StatusText = "Lisans kodu biçimi geçersiz (Örn: VELRITIX-XXXX-XXXX-XXXX)."; 
            return fail;
        }

        // Cancellation through ct also ends in the timeout message, because it raises
        // TaskCanceledException as well.
        try
        {
            // The anonymous type's member names become the snake_case JSON properties the server
            // receives.
            string jsonBody = JsonSerializer.Serialize(new
            {
                license_key = normalizedCode,
                product = ProductCode, machine_id = mid,
                hostname = Environment.MachineName, version = AppVersion
            });

            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            using var resp = await LicenseHttp.PostAsync(ActivateEndpointUrl, content, ct).ConfigureAwait(false);

            // The body is parsed whatever the HTTP status, so a rejection message inside an error
            // response still reaches the user. A non-JSON body lands in the JsonException handler.
            string body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Only a JSON true counts as success; a string "true" or the number 1 does not.
            bool isOk = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            string serverMsg = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? string.Empty : string.Empty;

            if (!isOk)
            {
                // The HTTP status code is shown only when the server sent no message.
                fail.StatusText = string.IsNullOrWhiteSpace(serverMsg) ? $"Lisans aktivasyonu reddedildi (HTTP {(int)resp.StatusCode})." : serverMsg;
                return fail;
            }

            // In the response, license_key holds the signed key rather than the code that was
            // sent. A non-string value makes GetString throw, which ends in the generic handler.
            string? returnedCert = root.TryGetProperty("license_key", out var certEl) ? certEl.GetString() : null;
            if (string.IsNullOrWhiteSpace(returnedCert))
            {
                fail.StatusText = "Sunucudan geçerli lisans sertifikası alınamadı."; return fail;
            }

            // Yerel ECDSA imza doğrulaması
            var validated = ActivateKey(returnedCert);
            // ActivateKey verifies the key against this machine's ID and has already saved it to
            // the license file if it passed.
            if (!validated.IsValid || !validated.IsActivated)
            {
                fail.StatusText = "Sertifika imza doğrulaması başarısız: " + validated.StatusText; return fail;
            }

            // Tek kullanımlık kodu iptal kontrolü için yerel olarak sakla
            try
            {
                // A write failure is ignored, so the license stays active, but later revocation
                // checks then find no code and return early.
                Directory.CreateDirectory(Path.GetDirectoryName(_activationCodeFile)!);
                File.WriteAllText(_activationCodeFile, normalizedCode, new UTF8Encoding(false));
            }
            catch { }

            return validated;
        }
        catch (TaskCanceledException) { fail.StatusText = "Lisans sunucusu yanıt vermedi (zaman aşımı). İnternet bağlantınızı kontrol edip tekrar deneyin."; return fail; }
        catch (HttpRequestException) { fail.StatusText = "Lisans sunucusuna bağlanılamadı (lisans.example). İnternet bağlantınızı kontrol edin."; return fail; }
        catch (JsonException) { fail.StatusText = "Lisans sunucusundan beklenmeyen yanıt alındı. Lütfen daha sonra tekrar deneyin."; return fail; }
        catch (Exception ex) { fail.StatusText = "Aktivasyon hatası: " + ex.Message; return fail; }
    }

    /// <summary>
    /// Çalışırken arka planda sunucu üzerinden lisansın iptal (Revoke) edilip edilmediğini kontrol eder (Offline ise geçer).
    /// </summary>
    public async Task<(bool Revoked, string Reason)> CheckOnlineRevocationAsync(CancellationToken ct = default)
    {
        // Only licenses activated through a server code are checked; offline keys have no stored
        // code.
        string code = GetStoredActivationCode();
        if (string.IsNullOrWhiteSpace(code))
            return (false, string.Empty);

        try
        {
            // The linked source cancels after 8 seconds or when the caller's token fires,
            // whichever comes first. Cancellation falls into the catch below and reports the
            // license as not revoked.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(8)); // Hızlıca izin ver (arayüz donmasını engellemek için)

            string jsonBody = JsonSerializer.Serialize(new
            {
                license_key = code,
                product     = ProductCode,
                machine_id  = GetMachineId(),
                version     = AppVersion
            });

            using var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
            using var resp = await LicenseHttp.PostAsync(VerifyEndpointUrl, content, cts.Token).ConfigureAwait(false);
            
            // Any non-success status is treated as not revoked.
            if (!resp.IsSuccessStatusCode)
                return (false, string.Empty);

            string body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;

            // Revocation needs both ok and revoked to be JSON true.
            bool isOk = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            bool isRevoked = root.TryGetProperty("revoked", out var revEl) && revEl.ValueKind == JsonValueKind.True;

            if (isOk && isRevoked)
            {
                // The default message is used when message is missing or null.
                string msg = root.TryGetProperty("message", out var msgEl) ? msgEl.GetString() ?? "Lisansınız iptal edildi." : "Lisansınız iptal edildi.";
                
                // Cihazdaki lisans dosyalarını sil
                RemoveLicense();
                // With both files removed, the next GetCurrentStatus reports an unactivated
                // license.
                return (true, msg);
            }
        }
        catch
        {
            // Ağ hatası, offline çalışmaya devam et (fail-open)
        }

        // Reached when the license is not revoked or after any exception.
        return (false, string.Empty);
    }

    /// <summary>Tüm yerel lisans dosyalarını siler.</summary>
    public void RemoveLicense()
    {
        // Each deletion has its own try, so a failure on the license file still lets the code file
        // be removed.
        try { if (File.Exists(_licenseFile)) File.Delete(_licenseFile); } catch { }
        try { if (File.Exists(_activationCodeFile)) File.Delete(_activationCodeFile); } catch { }
    }

    /// <summary>İmzalı lisans anahtarını bu cihaz için doğrular.</summary>
    public static LicenseStatus VerifyKey(string key, string currentMachineId)
    {
        // Starts from a failure status. Its StatusText is replaced only for signature, machine and
        // expiry failures; other rejections keep the generic text.
        var status = new LicenseStatus
        {
            IsActivated = false,
            IsValid = false,
            Edition = Models.LicenseEdition.Unlicensed,
            MachineId = currentMachineId,
            StatusText = "Geçersiz lisans anahtarı."
        };

        if (string.IsNullOrWhiteSpace(key)) return status;
        var raw = key.Trim();
        // The prefix match ignores case.
        if (!raw.StartsWith("VELRITIX-", StringComparison.OrdinalIgnoreCase)) return status;

        string body = raw["VELRITIX-".Length..];
        // The key is split at the first dot only, so a signature part containing more dots fails
        // Base64Url decoding below.
        var parts = body.Split('.', 2);
        if (parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0) return status;

        string b64Payload = parts[0];
        string b64Signature = parts[1];

        byte[] payloadBytes;
        byte[] sigBytes;
        try
        {
            // Malformed input throws here and returns the generic failure. For example, a length
            // of 1 mod 4 gets no padding and is rejected.
            payloadBytes = FromBase64Url(b64Payload);
            sigBytes = FromBase64Url(b64Signature);
        }
        catch { return status; }

        // ECDSA doğrulama (Hem IEEE P1363 hem de DER destekli)
        bool sigOk = false;
        try
        {
            // A new ECDsa instance imports the embedded public key on every call.
            using var ec = ECDsa.Create();
            ec.ImportFromPem(PublicKeyPem);

            // P1363 is the fixed 64-byte r||s form for P-256 that SignLicensePayload produces. DER
            // is tried second so that DER-encoded signatures also verify.
            sigOk = ec.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (!sigOk)
            {
                sigOk = ec.VerifyData(payloadBytes, sigBytes, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
        }
        catch { sigOk = false; }

        if (!sigOk)
        {
            status.StatusText = "Lisans imzası doğrulanamadı (geçersiz veya değiştirilmiş anahtar).";
            return status;
        }

        LicensePayload? p;
        // The JSON is read only after the signature over its exact bytes passes. Default options
        // match property names case-sensitively, so keys must be PascalCase as SignLicensePayload
        // writes them.
        try { p = JsonSerializer.Deserialize<LicensePayload>(Encoding.UTF8.GetString(payloadBytes)); }
        catch { return status; }
        if (p is null || !string.Equals(p.Product, ProductCode, StringComparison.OrdinalIgnoreCase)) return status;

        // An empty MachineId skips this check. Otherwise both IDs are normalized, so "ab12-cd34"
        // and "AB12CD34" match.
        if (!string.IsNullOrWhiteSpace(p.MachineId) &&
            !string.Equals(NormalizeMachineId(p.MachineId), NormalizeMachineId(currentMachineId), StringComparison.Ordinal))
        {
            status.StatusText = "Bu lisans anahtarı başka bir bilgisayara tanımlı.";
            return status;
        }

        DateTime? expiresAt = null;
        int days = 99999;
        // Unparseable expiry text is ignored, and the license is treated as having no end date.
        if (!string.IsNullOrWhiteSpace(p.ExpiresUtc) && DateTime.TryParse(p.ExpiresUtc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsedExp))
        {
            // A value without an offset parses as Unspecified, and ToUniversalTime treats it as
            // local time.
            expiresAt = parsedExp.ToUniversalTime();
            if (DateTime.UtcNow > expiresAt.Value)
            {
                status.StatusText = $"Bu lisansın süresi {expiresAt.Value.ToLocalTime():dd.MM.yyyy HH:mm} tarihinde dolmuş.";
                return status;
            }
            // Partial days round up, so 1.2 days left gives 2; the Max turns an exact 0 into 1.
            days = Math.Max(1, (int)Math.Ceiling((expiresAt.Value - DateTime.UtcNow).TotalDays));
        }

        // Any edition text other than lifetime, demo or deneme, including unknown text, maps to
        // Pro.
        string ed = p.Edition.ToLowerInvariant();
        Models.LicenseEdition mapEd = ed switch
        {
            "lifetime" => Models.LicenseEdition.Lifetime,
            "demo" or "deneme" => Models.LicenseEdition.Demo,
            _ => Models.LicenseEdition.Pro
        };

        string befad = mapEd switch
        {
            Models.LicenseEdition.Demo => "Deneme Lisansı",
            Models.LicenseEdition.Lifetime => "Ömür Boyu",
            _ => "Pro Lisans"
        };

        string strExp = expiresAt.HasValue
            ? $"✓ {befad} — {p.Owner} ({days} gün kaldı · Bitiş: {expiresAt.Value.ToLocalTime():dd.MM.yyyy})"
            : $"✓ {befad} — {p.Owner} (Süresiz)";

        // LicenseKey holds the trimmed key as entered, keeping the original case of its prefix.
        return new LicenseStatus
        {
            IsActivated = true,
            IsValid = true,
            Edition = mapEd,
            OwnerName = p.Owner,
            Email = p.Email,
            LicenseKey = raw,
            ExpiresAtUtc = expiresAt,
            DaysRemaining = days,
            MachineId = currentMachineId,
            StatusText = strExp
        };
    }

    /// <summary>
    /// Builds the format VerifyKey reads: the prefix, the Base64Url of the serialized JSON, a dot,
    /// then the Base64Url of a P1363 signature over those same bytes. VerifyKey accepts the result
    /// only when privateKeyPem holds the private key that matches the embedded public key.
    /// </summary>
    public static string SignLicensePayload(LicensePayload payload, string privateKeyPem)
    {
        string json = JsonSerializer.Serialize(payload);
        byte[] jsonBytes = Encoding.UTF8.GetBytes(json);
        using var ec = ECDsa.Create();
        ec.ImportFromPem(privateKeyPem); // Üretici araçları için sadece private key PEM desteği
        byte[] sig = ec.SignData(jsonBytes, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"VELRITIX-{ToBase64Url(jsonBytes)}.{ToBase64Url(sig)}";
    }

    /// <summary>Çevrimdışı imzalı anahtar mı tespiti.</summary>
    public static bool IsOfflineSignedKey(string? raw)
    {
        string s = (raw ?? string.Empty).Trim();
        // Checks only for the prefix and a dot; structure and signature are left to VerifyKey.
        return s.StartsWith("VELRITIX-", StringComparison.OrdinalIgnoreCase) && s.Contains('.');
    }

    /// <summary>Base64Url kodlama.</summary>
    public static string ToBase64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>Base64Url çözümleme.</summary>
    public static byte[] FromBase64Url(string s)
    {
        // Reverses ToBase64Url by restoring + and /, then padding. A 22-character string (22 mod 4
        // = 2) gets "==" appended; a length of 0 mod 4 gets none.
        string t = s.Replace('-', '+').Replace('_', '/');
        switch (t.Length % 4) { case 2: t += "=="; break; case 3: t += "="; break; }
        return Convert.FromBase64String(t);
    }
}

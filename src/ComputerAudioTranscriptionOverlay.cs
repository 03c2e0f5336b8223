using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Desktop overlay built on Windows streaming dictation:
/// - Displays the running transcript and a session chat on top of everything.
/// - Sends dictated or typed text (and screenshots) to OpenAI, a built-in local model or Ollama.
/// - Hotkeys for recording, sending and opening the panels.
/// - License check that unlocks the paid local AI providers.
/// </summary>
#if UNITY_EDITOR || UNITY_STANDALONE_WIN
public sealed partial class ComputerAudioTranscriptionOverlay : MonoBehaviour
{
    private bool _subscriptionActive;

    private Coroutine _billingVerifyCoroutine;

    private string _billingLicenseKeyInput = string.Empty;

    private string _billingStatus = "Free plan";

    private void LoadBillingPrefs()
    {
        PlayerPrefs.DeleteKey("Transcription_BillingCheckoutUrl");
        PlayerPrefs.DeleteKey("Transcription_BillingVerifyUrl");
        PlayerPrefs.DeleteKey("Transcription_BillingAccessToken");
        PlayerPrefs.DeleteKey("Transcription_BillingSubscriptionActive");
        PlayerPrefs.DeleteKey("Transcription_BillingSubscriptionGrant");

        _billingLicenseKeyInput = SecurePrefs.GetString("Transcription_LicenseKey", string.Empty);

        _subscriptionActive = LoadLicenseGrant(out long grantAgeSeconds);
        _billingStatus = _subscriptionActive ? "Subscribed" : "Free plan";

        if (!string.IsNullOrWhiteSpace(_billingLicenseKeyInput)
            && (!_subscriptionActive || grantAgeSeconds > LicenseRecheckAfterSeconds)
            && Application.internetReachability != NetworkReachability.NotReachable)
        {
            _billingVerifyCoroutine = StartCoroutine(VerifyLicenseRoutine(silent: true));
        }
    }

    private void SaveBillingPrefs()
    {
        SecurePrefs.SetString("Transcription_LicenseKey", _billingLicenseKeyInput.Trim().ToUpperInvariant());
        PlayerPrefs.Save();
    }

    private void CancelBillingVerificationIfRunning()
    {
        if (_billingVerifyCoroutine == null)
        {
            return;
        }

        StopCoroutine(_billingVerifyCoroutine);
        _billingVerifyCoroutine = null;
    }

    private bool HasPaidAccessForLocalAi(out string reason)
    {
        if (_subscriptionActive)
        {
            reason = null;
            return true;
        }

        reason = "Paid feature: subscribe to enable Built-in local and Ollama providers.";
        return false;
    }

    private void StartSubscriptionCheckout()
    {
        Application.OpenURL(LicensePurchaseUrl);
        _billingStatus = "Pricing page opened in your browser.";
        _status = _billingStatus;
    }

    private void OpenLicenseAccountPage()
    {
        Application.OpenURL(LicenseAccountUrl);
    }

    private void StartVerifySubscription()
    {
        CancelBillingVerificationIfRunning();
        _billingVerifyCoroutine = StartCoroutine(VerifyLicenseRoutine(silent: false));
    }

    // ------------------------------------------------------------------
    // Signed license keys (RSA, SHA-256, PKCS#1 v1.5).
    //
    // Every client has a stable device id and sends a fresh nonce with each
    // check. Only responses whose signature verifies against the public key
    // below are honoured, and only ones carrying the exact device id and
    // nonce we sent (no replay of old grants). The public key is public
    // information; the license server holds the private key.
    //
    // Request: POST {LicenseVerifyUrl}, JSON {license_key, device_id,
    // nonce, device_label}.
    // ------------------------------------------------------------------

    // HTTPS is fine: authenticity comes from the signature, not from TLS.
    private const string LicenseVerifyUrl = "https://licensing.example/api/verify.php";
    private const string LicensePurchaseUrl = "https://licensing.example/#pricing";
    private const string LicenseAccountUrl = "https://licensing.example/login.php";
    private const string LicensePublicModulusB64 = "lI4eb1B1CwhfLp+meY8+Q3gX/UA3+0P/IkGepeUdjFIND53bPVyX0boDzfWEjlziaVX8+QvmppI3Bh/NbQshPUka/7ISPvEN7ttgOtG03UYTIWZEna5RB7/IQmejQPmDbxu0cH2piKg8JyhgNh3I+d0SMJkoJdSxKY1geRQ8vTD1p3BpfoUYEe2oJz+XCHI9qryH4O3pvvBfsGUgE4zbyqTtJY1dDe/Pyh1YJMKMI9GRvCcjpLqlt1IuszVloa30OeTWHeZMHzufl/1Fubd4EVjM5FU8vxTaqYCznk+1i5dhYwQRZzl/+8oDTGap2dMVZHgiVuWhaFZDDXsWZ3mK8r==";
    private const string LicensePublicExponentB64 = "AQAB";
    private const long LicenseRecheckAfterSeconds = 86400; // 24h, refreshed silently on start

    [Serializable]
    private class LicenseRequestDto
    {
        public string license_key;
        public string device_id;
        public string nonce;
        public string device_label;
    }

    [Serializable]
    private class LicenseResponseDto
    {
        public bool active;
        public string plan;
        public string message;
        public long issued_at;
        public long valid_until;
        public string nonce;
        public string sig;
    }

    /// <summary>Saved grant plus the server signature; re-verified on every load so
    /// the persisted blob cannot be forged in PlayerPrefs.</summary>
    [Serializable]
    private class LicenseGrantDto
    {
        public bool active;
        public string plan;
        public long issued_at;
        public long valid_until;
        public string device_id;
        public string nonce;
        public string sig;
    }

    private static long UnixNow()
    {
        return DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    private static string GetDeviceId()
    {
        const string key = "Transcription_DeviceId";
        var existing = PlayerPrefs.GetString(key, string.Empty);
        if (!string.IsNullOrEmpty(existing))
        {
            return existing;
        }

        // Hashed so the raw hardware identifier never leaves the machine.
        var raw = SystemInfo.deviceUniqueIdentifier;
        if (string.IsNullOrEmpty(raw) || raw == SystemInfo.unsupportedIdentifier)
        {
            raw = Guid.NewGuid().ToString("N");
        }

        using (var sha = SHA256.Create())
        {
            var hash = sha.ComputeHash(Encoding.UTF8.GetBytes("ats|" + raw));
            var sb = new StringBuilder(64);
            foreach (var b in hash)
            {
                sb.Append(b.ToString("x2"));
            }

            existing = sb.ToString();
        }

        PlayerPrefs.SetString(key, existing);
        PlayerPrefs.Save();
        return existing;
    }

    private static string NewNonce()
    {
        var bytes = new byte[12];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }

        var sb = new StringBuilder(24);
        foreach (var b in bytes)
        {
            sb.Append(b.ToString("x2"));
        }

        return sb.ToString();
    }

    // Canonical string the license server signs.
    private static string LicenseCanonical(bool active, string plan, long issuedAt, long validUntil, string deviceId, string nonce)
    {
        return "v1|" + (active ? "1" : "0") + "|" + plan + "|" + issuedAt + "|" + validUntil + "|" + deviceId + "|" + nonce;
    }

    private static bool VerifyLicenseSignature(string canonical, string sigB64)
    {
        if (string.IsNullOrEmpty(LicensePublicModulusB64) || string.IsNullOrEmpty(LicensePublicExponentB64)
            || string.IsNullOrEmpty(sigB64))
        {
            return false;
        }

        try
        {
            using (var rsa = RSA.Create())
            {
                rsa.ImportParameters(new RSAParameters
                {
                    Modulus = Convert.FromBase64String(LicensePublicModulusB64),
                    Exponent = Convert.FromBase64String(LicensePublicExponentB64),
                });

                return rsa.VerifyData(
                    Encoding.UTF8.GetBytes(canonical),
                    Convert.FromBase64String(sigB64),
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
            }
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[License] Signature check error: " + exception.Message);
            return false;
        }
    }

    private void StoreLicenseGrant(LicenseResponseDto response, string deviceId)
    {
        var grant = new LicenseGrantDto
        {
            active = response.active,
            plan = response.plan,
            issued_at = response.issued_at,
            valid_until = response.valid_until,
            device_id = deviceId,
            nonce = response.nonce,
            sig = response.sig,
        };

        SecurePrefs.SetString(
            "Transcription_LicenseGrant",
            JsonUtility.ToJson(grant));
        PlayerPrefs.SetString("Transcription_LicenseLastSeen", UnixNow().ToString());
        PlayerPrefs.Save();
    }

    private void ClearLicenseGrant()
    {
        SecurePrefs.SetString("Transcription_LicenseGrant", string.Empty);
        PlayerPrefs.Save();
    }

    /// <summary>Loads and re-verifies the locally saved grant. Returns true when
    /// it is active, bound to this device, signature-valid and not expired.</summary>
    private bool LoadLicenseGrant(out long ageSeconds)
    {
        ageSeconds = long.MaxValue;

        var json = SecurePrefs.GetString("Transcription_LicenseGrant", string.Empty);
        if (string.IsNullOrEmpty(json))
        {
            return false;
        }

        LicenseGrantDto grant;
        try
        {
            grant = JsonUtility.FromJson<LicenseGrantDto>(json);
        }
        catch
        {
            return false;
        }

        if (grant == null || !grant.active || grant.device_id != GetDeviceId())
        {
            return false;
        }

        // Re-verify from the stored copy so editing PlayerPrefs cannot
        // forge or extend a subscription.
        var canonical = LicenseCanonical(
            grant.active,
            grant.plan,
            grant.issued_at,
            grant.valid_until,
            grant.device_id,
            grant.nonce);
        if (!VerifyLicenseSignature(canonical, grant.sig))
        {
            return false;
        }

        var now = UnixNow();

        // Monotonic clock guard: system date rewound past anything we have
        // seen before, so an expired grant cannot be revived by changing it.
        long.TryParse(PlayerPrefs.GetString("Transcription_LicenseLastSeen", "0"), out long lastSeen);
        if (now < lastSeen - LicenseRecheckAfterSeconds || now > grant.valid_until || now < grant.issued_at - LicenseRecheckAfterSeconds)
        {
            return false;
        }

        PlayerPrefs.SetString("Transcription_LicenseLastSeen", Math.Max(now, lastSeen).ToString());
        ageSeconds = Math.Max(0, now - grant.issued_at);
        return true;
    }

    private IEnumerator VerifyLicenseRoutine(bool silent)
    {
        var licenseKey = _billingLicenseKeyInput.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(licenseKey))
        {
            if (!silent)
            {
                _billingStatus = "Paste your license key first (from your purchase email).";
                _status = _billingStatus;
            }

            _billingVerifyCoroutine = null;
            yield break;
        }

        var deviceId = GetDeviceId();
        var nonce = NewNonce();

        var requestPayload = JsonUtility.ToJson(new LicenseRequestDto
        {
            license_key = licenseKey,
            device_id = deviceId,
            nonce = nonce,
            device_label = SystemInfo.deviceName ?? string.Empty,
        });

        using (var req = new UnityWebRequest(LicenseVerifyUrl, UnityWebRequest.kHttpVerbPOST))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(requestPayload))
            {
                contentType = "application/json",
            };
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Accept", "application/json");
            req.timeout = 20;

            if (!silent)
            {
                _billingStatus = "Verifying license…";
                _status = _billingStatus;
            }

            yield return req.SendWebRequest();

            var body = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
            LicenseResponseDto response = null;
            if (!string.IsNullOrWhiteSpace(body))
            {
                try
                {
                    response = JsonUtility.FromJson<LicenseResponseDto>(body);
                }
                catch
                {
                    response = null;
                }
            }

            if (req.result == UnityWebRequest.Result.ConnectionError)
            {
                if (!silent)
                {
                    _billingStatus = "Can't reach the license server: " + req.error;
                    _status = _billingStatus;
                }

                _billingVerifyCoroutine = null;
                yield break;
            }

            if (response == null || string.IsNullOrEmpty(response.sig))
            {
                var serverMessage = !string.IsNullOrWhiteSpace(response?.message)
                    ? response.message.Trim()
                    : "License server returned an unexpected response (" + req.responseCode + ").";

                if (req.responseCode == 404)
                {
                    _subscriptionActive = false;
                    ClearLicenseGrant();
                }

                if (!silent || req.responseCode == 404)
                {
                    _billingStatus = serverMessage;
                    _status = serverMessage;
                }

                _billingVerifyCoroutine = null;
                yield break;
            }

            var echoedNonce = response.nonce == nonce;
            var canonical = LicenseCanonical(
                response.active,
                response.plan,
                response.issued_at,
                response.valid_until,
                deviceId,
                response.nonce);
            if (!echoedNonce || !VerifyLicenseSignature(canonical, response.sig))
            {
                _billingStatus = string.IsNullOrEmpty(LicensePublicModulusB64)
                    ? "This build has no license public key configured."
                    : "License response failed verification.";
                _status = _billingStatus;
                _billingVerifyCoroutine = null;
                yield break;
            }

            _subscriptionActive = response.active;
            if (response.active)
            {
                StoreLicenseGrant(response, deviceId);
            }
            else
            {
                ClearLicenseGrant();
            }

            SaveBillingPrefs();

            _billingStatus = response.active
                ? "Subscribed (" + (string.IsNullOrWhiteSpace(response.plan) ? "pro" : response.plan) + ")"
                : (string.IsNullOrWhiteSpace(response.message) ? "License inactive." : response.message.Trim());

            if (!silent || !response.active)
            {
                _status = _billingStatus;
            }

            _billingVerifyCoroutine = null;
        }
    }
}
#endif

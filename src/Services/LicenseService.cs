/*
 * Activates, verifies and deactivates a license key against a remote API, binding it to a machine
 * id hashed from the CPU id and the first disk's serial. A successful activation writes a
 * Base64-encoded JSON record under local app data. A successful verify refreshes that record's
 * LastVerified time, and a successful deactivation deletes it. When the verify call throws,
 * VerifyOffline decides from the stored record alone: it must be active, match this machine, not
 * be past ExpiresAt, and have been verified within MaxOfflineDays. LoadCache is public, and the
 * TTS service reads the license key through it.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using System.Globalization;
using Newtonsoft.Json;
using System.Management;

namespace Evnoro.Services
{
    public class LicenseService
    {
        private const string ApiBase = "https://licensing.example/api/license";
        /// <summary>
        /// Holds Base64 of the JSON record; SaveCache writes it and LoadCache reads it.
        /// </summary>
        private static readonly string CacheFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Evnoro", "license.dat");
        /// <summary>
        /// Ten-second limit. A timeout throws, which VerifyAsync turns into an offline check and
        /// the other calls turn into a connection-failure result.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

        /// <summary>
        /// Hashes "cpu|disk" with SHA-256 and keeps the first 32 of the 44 Base64 characters. The
        /// same id is sent to the server and compared with the stored HwId in VerifyOffline, so a
        /// different CPU id or first-disk serial makes offline checks fail.
        /// </summary>
        public static string GetMachineId()
        {
            string raw = GetCpuId() + "|" + GetDiskSerial();
            using var sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw));
            return Convert.ToBase64String(hash).Substring(0, 32);
        }

        public static async Task<LicenseResult> ActivateAsync(string licenseKey)
        {
            try
            {
                string hwId = GetMachineId();
                string body = JsonConvert.SerializeObject(new { license_key = licenseKey, hw_id = hwId });
                var response = await _http.PostAsync($"{ApiBase}/activate",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                string json = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(json);

                // A non-success status, or an ok that is not true, returns the server's error
                // text. A body that doesn't parse or has no ok throws and ends in the catch below.
                if (response.IsSuccessStatusCode && (bool)result.ok == true)
                {
                    // LastVerified uses local time, matching the DateTime.Now comparison in
                    // VerifyOffline; max_offline_days falls back to 7 when the server omits it.
                    var cache = new LicenseCache
                    {
                        LicenseKey = licenseKey,
                        HwId       = hwId,
                        Status     = "active",
                        LastVerified = DateTime.Now,
                        MaxOfflineDays = (int)(result.max_offline_days ?? 7),
                        ExpiresAt  = (string)result.expires_at
                    };
                    SaveCache(cache);
                    return new LicenseResult { Ok = true, Status = "active", MaxOfflineDays = (int)(result.max_offline_days ?? 7) };
                }
                return new LicenseResult { Ok = false, Message = (string)result.error ?? "활성화 실패" };
            }
            catch (Exception ex)
            {
                return new LicenseResult { Ok = false, Message = $"서버 연결 실패: {ex.Message}" };
            }
        }

        public static async Task<LicenseResult> VerifyAsync(string licenseKey)
        {
            try
            {
                string hwId = GetMachineId();
                string body = JsonConvert.SerializeObject(new { license_key = licenseKey, hw_id = hwId });
                var response = await _http.PostAsync($"{ApiBase}/verify",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                string json = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(json);

                if (response.IsSuccessStatusCode && (bool)result.ok == true)
                {
                    // 캐시 갱신
                    var cache = LoadCache();
                    // Only an existing record is refreshed; a successful verify with no stored
                    // record writes nothing, so later offline checks still fail.
                    if (cache != null)
                    {
                        cache.LastVerified = DateTime.Now;
                        cache.Status = "active";
                        SaveCache(cache);
                    }
                    return new LicenseResult { Ok = true, Status = "active" };
                }
                // A server rejection does not fall back to the offline check; only exceptions do.
                return new LicenseResult { Ok = false, Message = (string)result.error ?? "검증 실패" };
            }
            catch
            {
                // 네트워크 오류 → 오프라인 검증
                return VerifyOffline();
            }
        }

        public static async Task<LicenseResult> DeactivateAsync(string licenseKey)
        {
            try
            {
                string hwId = GetMachineId();
                string body = JsonConvert.SerializeObject(new { license_key = licenseKey, hw_id = hwId });
                var response = await _http.PostAsync($"{ApiBase}/deactivate",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                string json = await response.Content.ReadAsStringAsync();
                dynamic result = JsonConvert.DeserializeObject(json);

                if (response.IsSuccessStatusCode && (bool)result.ok == true)
                {
                    // Once the record is removed, LoadCache returns null, so both VerifyOffline
                    // and the TTS proxy requests fail until the next activation.
                    DeleteCache();
                    return new LicenseResult { Ok = true, Status = "inactive", Message = "비활성화 완료. 다른 PC에서 사용 가능합니다." };
                }
                return new LicenseResult { Ok = false, Message = (string)result.error ?? "비활성화 실패" };
            }
            catch (Exception ex)
            {
                return new LicenseResult { Ok = false, Message = $"서버 연결 실패: {ex.Message}" };
            }
        }

        public static async Task<LicenseResult> CheckLicenseAsync(string licenseKey)
        {
            // 캐시된 키로 체크
            var cache = LoadCache();
            // An empty key falls back to the stored key; if there is no record, the result is
            // unlicensed without any network call.
            if (string.IsNullOrEmpty(licenseKey))
            {
                if (cache != null) licenseKey = cache.LicenseKey;
                else return new LicenseResult { Ok = false, Status = "unlicensed", Message = "라이선스가 등록되지 않았습니다." };
            }

            try
            {
                return await VerifyAsync(licenseKey);
            }
            catch
            {
                return VerifyOffline();
            }
        }

        private static LicenseResult VerifyOffline()
        {
            var cache = LoadCache();
            if (cache == null || cache.Status != "active")
                return new LicenseResult { Ok = false, Message = "라이선스가 등록되지 않았습니다." };

            if (cache.HwId != GetMachineId())
                return new LicenseResult { Ok = false, Message = "이 PC에 등록된 라이선스가 아닙니다." };

            // ExpiresAt is read as UTC when it has no offset; an empty or unparseable value skips
            // the expiry check instead of failing it.
            if (!string.IsNullOrEmpty(cache.ExpiresAt) &&
                DateTime.TryParse(cache.ExpiresAt, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var expiresAt) &&
                expiresAt < DateTime.UtcNow)
                return new LicenseResult { Ok = false, Status = "expired", Message = "라이선스가 만료되었습니다." };

            // Zero or negative days fall back to 7. Example: with 7 days and LastVerified at noon
            // on some day, offline use is allowed until noon seven days later, and fails one
            // second after that.
            int maxOfflineDays = cache.MaxOfflineDays > 0 ? cache.MaxOfflineDays : 7;
            if (DateTime.Now > cache.LastVerified.AddDays(maxOfflineDays))
                return new LicenseResult { Ok = false, Message = "오프라인 사용 기간이 만료되었습니다. 인터넷에 연결하여 다시 인증해 주세요." };

            return new LicenseResult
            {
                Ok = true,
                Status = "active",
                Message = $"오프라인 모드 (마지막 인증: {cache.LastVerified:yyyy-MM-dd})"
            };
        }

        private static void SaveCache(LicenseCache cache)
        {
            string dir = Path.GetDirectoryName(CacheFile)!;
            Directory.CreateDirectory(dir);
            string json = JsonConvert.SerializeObject(cache);
            // LoadCache must decode the Base64 before parsing, so a plain JSON file fails
            // FromBase64String and reads as no record.
            string encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(json));
            File.WriteAllText(CacheFile, encoded);
        }

        public static LicenseCache? LoadCache()
        {
            if (!File.Exists(CacheFile)) return null;
            // Any decode or parse failure returns null, the same result as a missing file.
            try
            {
                string encoded = File.ReadAllText(CacheFile);
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
                return JsonConvert.DeserializeObject<LicenseCache>(json);
            }
            catch { return null; }
        }

        private static void DeleteCache()
        {
            if (File.Exists(CacheFile)) File.Delete(CacheFile);
        }

        private static string GetCpuId()
        {
            try
            {
                // Only the first processor row is used; no rows, or a failed query, give
                // "UNKNOWN".
                using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
                foreach (ManagementObject obj in searcher.Get())
                    return obj["ProcessorId"]?.ToString() ?? "UNKNOWN";
            }
            catch { }
            return "UNKNOWN";
        }

        private static string GetDiskSerial()
        {
            try
            {
                // Only disk index 0 is queried. The serial is trimmed so surrounding spaces don't
                // change the machine id.
                using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive WHERE Index=0");
                foreach (ManagementObject obj in searcher.Get())
                    return obj["SerialNumber"]?.ToString()?.Trim() ?? "UNKNOWN";
            }
            catch { }
            return "UNKNOWN";
        }
    }
}

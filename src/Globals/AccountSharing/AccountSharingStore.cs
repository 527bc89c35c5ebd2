/*
 * Keeps each user's sharing state (version, cooldown deadline, optional access token and optional
 * pending operation) in one file encrypted with Windows DPAPI for the current user. The file name
 * and the DPAPI entropy both come from a SHA-256 of the username, so each user gets a separate
 * file that cannot be decrypted under another user's entropy. Every read and write happens while
 * holding an exclusive lock file. Writes use optimistic versioning, and each write must advance
 * the version by exactly one. Any failure is reported as storage_error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Renmenia.Globals.AccountSharing {
  /// <summary>
  /// Default protection; a different ISharingProtection can be supplied through the store
  /// constructor.
  /// </summary>
  internal sealed class SharingDpapi : ISharingProtection {
    public byte[] Protect(byte[] plain, byte[] entropy) =>
      ProtectedData.Protect(plain, entropy, DataProtectionScope.CurrentUser);
    public byte[] Unprotect(byte[] cipher, byte[] entropy) =>
      ProtectedData.Unprotect(cipher, entropy, DataProtectionScope.CurrentUser);
  }

  internal sealed class AccountSharingStore : ISharingStorage {
    private readonly string path;
    private readonly string username;
    private readonly byte[] entropy;
    private readonly ISharingProtection protection;

    internal AccountSharingStore(string username, string directory = null, ISharingProtection protection = null) {
      this.username = username ?? "";
      this.protection = protection ?? new SharingDpapi();
      // A null username is hashed as the empty string, so it still maps to a single fixed file.
      using (var hash = SHA256.Create()) {
        entropy = hash.ComputeHash(Encoding.UTF8.GetBytes("zalrilio.account-sharing.v1\n" + this.username));
      }
      // 64 lowercase hex characters from the 32-byte hash form the file name, so the raw username
      // never appears in the path.
      var fileName = string.Concat(entropy.Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
      path = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(
        Environment.SpecialFolder.LocalApplicationData), "Zalrilio", "AccountSharing", "v1"), fileName + ".bin");
    }

    /// <summary>
    /// FileShare.None makes a second concurrent opener fail at once rather than wait; Read and
    /// Write turn that failure into storage_error.
    /// </summary>
    private FileStream Lock() {
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      return new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    public SharingSaved Read() {
      try { using (Lock()) return ReadLocked(); }
      catch { throw new SharingFailure("storage_error"); }
    }

    private SharingSaved ReadLocked() {
      // A missing file is not an error: it reads as empty state for this user with the default
      // version.
      if (!File.Exists(path)) return new SharingSaved { Username = username };
      var info = new FileInfo(path);
      // Rejects empty files and files larger than 64 KiB before decrypting them.
      if (info.Length < 1 || info.Length > 64 * 1024) throw new SharingFailure("storage_error");
      var plain = protection.Unprotect(File.ReadAllBytes(path), entropy);
      try {
        var root = SharingJson.Parse(Encoding.UTF8.GetString(plain));
        // A decrypted payload written for a different username is refused even though its entropy
        // matched.
        if (SharingJson.Text(root, "username") != username) throw new SharingFailure("storage_error");
        var value = new SharingSaved {
          Username = username,
          Version = long.Parse(SharingJson.Decimal(root["version"], false),
            CultureInfo.InvariantCulture),
          RetryAt = long.Parse(SharingJson.Decimal(root["retry_at"], false),
            CultureInfo.InvariantCulture)
        };
        if (root["token"] is JObject t) {
          value.Token = new SharingToken {
            AccessToken = SharingJson.Text(t, "access_token"),
            ActorId = SharingJson.Decimal(t["actor_id"], true),
            IssuedAt = long.Parse(SharingJson.Decimal(t["issued_at"], true),
              CultureInfo.InvariantCulture),
            ExpiresAt = long.Parse(SharingJson.Decimal(t["expires_at"], true),
              CultureInfo.InvariantCulture)
          };
          // The access token must be the prefix rgas1. followed by exactly 64 lowercase hex
          // characters.
          if (!Regex.IsMatch(value.Token.AccessToken, "\\Argas1\\.[a-f0-9]{64}\\z"))
            throw new SharingFailure("storage_error");
        }
        // A missing key reads as false rather than failing the Flag check.
        value.PendingNeedsReceipt = root["pending_needs_receipt"] != null &&
          SharingJson.Flag(root, "pending_needs_receipt");
        if (root["pending"] is JObject p) {
          var fields = SharingJson.Object(p, "fields").Properties()
            .ToDictionary(x => x.Name, x => SharingJson.Text(p["fields"], x.Name));
          // Only these five mutating actions may be restored as pending; anything else, or a
          // missing action, fails the read.
          if (!new[] { "add", "set_enabled", "set_member_enabled", "remove", "leave" }
            .Contains(fields["action"])) throw new SharingFailure("storage_error");
          value.Pending = new SharingOperation(SharingJson.Decimal(p["actor_id"], true), fields);
          // Builds a throwaway form from the restored fields so that fields which no longer encode
          // fail here, then wipes the bytes.
          var probe = SharingRequests.FormAsync(value.Pending.Fields, "rgas1." + new string('0', 64)).GetAwaiter().GetResult();
          Array.Clear(probe, 0, probe.Length);
        }
        return value;
      } finally {
        Array.Clear(plain, 0, plain.Length);
      }
    }

    /// <summary>
    /// Compare-and-swap: succeeds only if the stored version equals expectedVersion and
    /// value.Version is exactly one higher (e.g. expected 4, new 5); overflow of expectedVersion +
    /// 1 throws and becomes storage_error.
    /// </summary>
    public void Write(SharingSaved value, long expectedVersion) {
      var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
      try {
        using (Lock()) {
          if (ReadLocked().Version != expectedVersion) throw new SharingFailure("storage_error");
          if (value.Username != username || value.Version != checked(expectedVersion + 1))
            throw new SharingFailure("storage_error");
          // Numbers are stored as strings; pending_needs_receipt is written true only when a
          // pending operation is present.
          var root = new JObject {
            ["username"] = username,
            ["version"] = value.Version.ToString(CultureInfo.InvariantCulture),
            ["retry_at"] = value.RetryAt.ToString(CultureInfo.InvariantCulture),
            ["pending_needs_receipt"] = value.Pending != null && value.PendingNeedsReceipt
          };
          if (value.Token != null) root["token"] = new JObject {
            ["access_token"] = value.Token.AccessToken,
            ["actor_id"] = value.Token.ActorId,
            ["issued_at"] = value.Token.IssuedAt.ToString(CultureInfo.InvariantCulture),
            ["expires_at"] = value.Token.ExpiresAt.ToString(CultureInfo.InvariantCulture)
          };
          if (value.Pending != null) root["pending"] = new JObject {
            ["actor_id"] = value.Pending.ActorId,
            ["fields"] = new JObject(value.Pending.Fields.Select(p =>
              new JProperty(p.Key, p.Value)))
          };
          var plain = Encoding.UTF8.GetBytes(root.ToString(Formatting.None));
          byte[] cipher;
          try { cipher = protection.Protect(plain, entropy); }
          finally { Array.Clear(plain, 0, plain.Length); }
          // The new content goes to a unique temporary file that is written through and flushed to
          // disk before it replaces the real file.
          using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None,
            4096, FileOptions.WriteThrough)) {
            file.Write(cipher, 0, cipher.Length);
            file.Flush(true);
          }
          // Replace swaps an existing file in one step; Move is used for the first write, when no
          // file exists yet.
          if (File.Exists(path)) File.Replace(temporary, path, null);
          else File.Move(temporary, path);
        }
      } catch (Exception) {
        throw new SharingFailure("storage_error");
      } finally {
        // Removes a temporary file left behind by a failure before the swap; errors during that
        // cleanup are ignored.
        if (File.Exists(temporary)) try { File.Delete(temporary); } catch { }
      }
    }
  }
}

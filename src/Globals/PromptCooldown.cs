/*
 * Rate-limits automatic prompts for each pair of prompt kind and numeric user id. It stores a
 * Unix-millisecond deadline before which that prompt may not show automatically. One lock guards
 * the store and a single active slot, so at most one prompt runs at a time: Begin takes the slot
 * and End releases it. DidShow, RecordRating and Postpone push the deadline later. Shared persists
 * deadlines in the current user's registry and also keeps them in memory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using Microsoft.Win32;

namespace Renmenia.Globals;

internal sealed class PromptCooldown {
    private sealed class RegistryStore : IStore {
        private const string Path = @"SOFTWARE\ZalrilioVPN\PromptCooldowns";
        /// <summary>
        /// Values written in this process are served from memory. Other keys come from the
        /// registry, and a read error yields null.
        /// </summary>
        public string? Read(string key) => memory.TryGetValue(key, out var value) ? value : ReadRegistry(key);
        public void Write(string key, string value) {
            memory[key] = value;
            // A failed registry write is traced and ignored, so the value lives only in memory
            // until the process ends.
            try { using var registry = Registry.CurrentUser.CreateSubKey(Path); registry?.SetValue(key, value, RegistryValueKind.String); }
            catch (Exception exception) { Trace.WriteLine($"Prompt cooldown persistence failed: {exception.Message}"); }
        }
        private readonly Dictionary<string, string> memory = [];
        private static string? ReadRegistry(string key) {
            try { using var registry = Registry.CurrentUser.OpenSubKey(Path); return registry?.GetValue(key) as string; }
            catch { return null; }
        }
    }
    internal interface IStore {
        string? Read(string key);
        void Write(string key, string value);
    }
    internal static readonly PromptCooldown Shared = new(new RegistryStore());
    private const long Day = 86_400_000;
    private readonly IStore store;
    private readonly Func<long> clock;
    private readonly object gate = new();
    private string? active;

    internal PromptCooldown(IStore store, Func<long>? clock = null) {
        this.store = store;
        this.clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }
    private static string Key(PromptKind kind, string userId) => $"prompt_cooldown_v1.{kind}.{userId}";
    /// <summary>
    /// Only positive integer ids are accepted; for any other id, each operation does nothing or
    /// returns false.
    /// </summary>
    private static bool Valid(string userId) => long.TryParse(userId, out var value) && value > 0;
    private long Deadline(PromptKind kind, string userId) =>
        long.TryParse(store.Read(Key(kind, userId)), out var value) ? value : 0;

    /// <summary>
    /// Acts only when this user has no email deadline yet. The first user seen becomes the legacy
    /// owner. That owner, or any user while no owner exists, keeps legacyUntil when
    /// legacyInitialized is true; everyone else waits one day from now.
    /// </summary>
    internal void PrepareEmail(string userId, long legacyUntil, bool legacyInitialized) {
        lock (gate) {
            if (!Valid(userId) || store.Read(Key(PromptKind.Email, userId)) != null) { return; }
            var owner = store.Read("prompt_cooldown_v1.email_legacy_owner");
            var inherit = (owner == null || owner == userId) && legacyInitialized;
            if (owner == null) { store.Write("prompt_cooldown_v1.email_legacy_owner", userId); }
            store.Write(Key(PromptKind.Email, userId),
                (inherit ? Math.Max(0, legacyUntil) : clock() + Day)
                .ToString(CultureInfo.InvariantCulture));
        }
    }

    internal bool CanAutomaticallyShow(PromptKind kind, string userId) {
        lock (gate) { return Valid(userId) && active == null && clock() >= Deadline(kind, userId); }
    }

    internal bool Begin(PromptKind kind, string userId, bool automatic = true) {
        lock (gate) {
            // Manual prompts skip the deadline check but still need a valid id and a free slot.
            if (!Valid(userId) || active != null || automatic && clock() < Deadline(kind, userId)) { return false; }
            active = Key(kind, userId);
            return true;
        }
    }
    /// <summary>
    /// Showing a prompt postpones its next automatic show by at least one day.
    /// </summary>
    internal void DidShow(PromptKind kind, string userId) => Postpone(kind, userId, 1);
    /// <summary>
    /// Five stars postpone the rating prompt by 15 days; any other count postpones it by 7.
    /// </summary>
    internal void RecordRating(string userId, int stars) =>
        Postpone(PromptKind.Rating, userId, stars == 5 ? 15 : 7);
    /// <summary>
    /// The deadline never moves earlier. With days = 7 and an existing deadline 10 days ahead, the
    /// 10-day value stays.
    /// </summary>
    internal void Postpone(PromptKind kind, string userId, int days) {
        lock (gate) {
            if (!Valid(userId)) { return; }
            store.Write(Key(kind, userId), Math.Max(Deadline(kind, userId), clock() + days * Day)
                .ToString(CultureInfo.InvariantCulture));
        }
    }
    internal void End(PromptKind kind, string userId) {
        // Only the holder's own kind and id can clear the slot.
        lock (gate) { if (active == Key(kind, userId)) { active = null; } }
    }
}

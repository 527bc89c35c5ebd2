/*
 * Checks PromptCooldown, which keeps prompt deadlines per user and per kind in an IStore and lets
 * only one prompt run at a time. Store is a dictionary, and the clock reads the now field, so
 * tests move time by adding whole days in milliseconds. A prompt is claimed with Begin, marked
 * shown with DidShow and released with End.
 */
using System.Collections.Generic;
using Renmenia.Globals;
using Xunit;

namespace Zalrilio.Tests
{
    public class PromptCooldownTests
    {
        /// <summary>
        /// One day in milliseconds: 24 × 60 × 60 × 1000.
        /// </summary>
        const long Day = 86_400_000;
        sealed class Store : PromptCooldown.IStore
        {
            internal readonly Dictionary<string, string> Values = new Dictionary<string, string>();
            public string Read(string key) => Values.TryGetValue(key, out var value) ? value : null;
            public void Write(string key, string value) => Values[key] = value;
        }
        long now = 1_000_000;
        PromptCooldown Cooldown(Store store) => new PromptCooldown(store, () => now);

        [Fact]
        public void ShownPromptWaitsOneDayAndOnlyOnePromptIsActive()
        {
            var cooldown = Cooldown(new Store());
            Assert.True(cooldown.Begin(PromptKind.Rating, "7"));
            cooldown.DidShow(PromptKind.Rating, "7");
            // The slot is held: no other prompt, even a manual one, and only its holder frees it.
            Assert.False(cooldown.Begin(PromptKind.Email, "8", false));
            // Ending with the wrong kind leaves Rating's slot held, so Email still cannot show.
            cooldown.End(PromptKind.Email, "7");
            Assert.False(cooldown.CanAutomaticallyShow(PromptKind.Email, "8"));
            cooldown.End(PromptKind.Rating, "7");
            Assert.True(cooldown.CanAutomaticallyShow(PromptKind.Email, "8"));
            // A shown rating waits a day before it may show automatically, but the Begin call with
            // false succeeds right away.
            Assert.False(cooldown.CanAutomaticallyShow(PromptKind.Rating, "7"));
            Assert.True(cooldown.Begin(PromptKind.Rating, "7", false));
            cooldown.End(PromptKind.Rating, "7");
            now += Day;
            Assert.True(cooldown.CanAutomaticallyShow(PromptKind.Rating, "7"));
        }

        /// <summary>
        /// A negative id or a null user writes nothing to the store and never gets a prompt.
        /// </summary>
        [Theory]
        [InlineData("-3")]
        [InlineData(null)]
        public void InvalidUserNeverGetsPrompt(string user)
        {
            var store = new Store();
            var cooldown = Cooldown(store);
            cooldown.Postpone(PromptKind.Rating, user, 1);
            cooldown.PrepareEmail(user, 0, true);
            Assert.Empty(store.Values);
            Assert.False(cooldown.CanAutomaticallyShow(PromptKind.Rating, user));
            Assert.False(cooldown.Begin(PromptKind.Email, user, false));
        }

        /// <summary>
        /// A five-star rating holds the next rating prompt for 15 days and a four-star one for 7.
        /// The later one-day Postpone does not shorten that wait.
        /// </summary>
        [Theory]
        [InlineData(5, 15)]
        [InlineData(4, 7)]
        public void RatingPostponesAndNeverShortens(int stars, int days)
        {
            var cooldown = Cooldown(new Store());
            cooldown.RecordRating("7", stars);
            cooldown.Postpone(PromptKind.Rating, "7", 1);
            // One millisecond before the deadline the prompt is still held, and at the deadline it
            // may show.
            now += days * Day - 1;
            Assert.False(cooldown.CanAutomaticallyShow(PromptKind.Rating, "7"));
            now++;
            Assert.True(cooldown.CanAutomaticallyShow(PromptKind.Rating, "7"));
        }

        [Fact]
        public void OnlyFirstUserInheritsLegacyEmailDeadline()
        {
            var store = new Store();
            var cooldown = Cooldown(store);
            // A negative legacy deadline is stored as "0" under the key
            // prompt_cooldown_v1.Email.7.
            cooldown.PrepareEmail("7", -5, true);
            Assert.Equal("0", store.Read("prompt_cooldown_v1.Email.7"));
            // A second call for the same user leaves the stored value unchanged.
            cooldown.PrepareEmail("7", now + 9 * Day, true);
            Assert.Equal("0", store.Read("prompt_cooldown_v1.Email.7"));
            // A later user does not take over the legacy value and waits a day before an automatic
            // email prompt.
            cooldown.PrepareEmail("8", 0, true);
            Assert.False(cooldown.CanAutomaticallyShow(PromptKind.Email, "8"));
            now += Day;
            Assert.True(cooldown.CanAutomaticallyShow(PromptKind.Email, "8"));
        }
    }
}

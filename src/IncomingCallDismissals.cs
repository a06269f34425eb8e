/*
 * Remembers for five minutes that an incoming call notification was dismissed for a given account,
 * so the same call can be recognised later. Each pair is checked and turned into a single string
 * key, and its deadline is stored on a millisecond clock. Every call to Remember or Contains first
 * drops entries whose deadline has passed, so old entries are cleared only when the class is used.
 * The clock can be passed in; by default it counts milliseconds from construction.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sollenia.SharedUi {
    internal sealed class IncomingCallDismissals {
        /// <summary>
        /// Retention of 300000 ms, which is five minutes.
        /// </summary>
        internal const long RetentionMilliseconds = 300000;
        private readonly Func<long> elapsedMilliseconds;
        private readonly Dictionary<string, long> deadlines = new Dictionary<string, long>(StringComparer.Ordinal);

        internal IncomingCallDismissals() : this(CreateClock()) { }

        internal IncomingCallDismissals(Func<long> clock) {
            if (clock == null) throw new ArgumentNullException("clock");
            elapsedMilliseconds = clock;
        }

        /// <summary>
        /// A Stopwatch started here gives elapsed time that does not follow changes to the system
        /// clock.
        /// </summary>
        private static Func<long> CreateClock() {
            var watch = Stopwatch.StartNew();
            return delegate() { return watch.ElapsedMilliseconds; };
        }

        /// <summary>
        /// Returns null unless the account is a positive decimal integer with no leading zero that
        /// fits in a long, and the id is "call:" followed by 32 lowercase hex digits. For example,
        /// "42" and such an id give "42|call:…". Neither part can contain "|", so different pairs
        /// never share a key.
        /// </summary>
        private static string Key(string account, string notificationId) {
            long ownerId;
            if (string.IsNullOrEmpty(account) || account.Length > 19 || !Regex.IsMatch(account, @"\A[1-9][0-9]*\z") ||
                !long.TryParse(account, NumberStyles.None, CultureInfo.InvariantCulture, out ownerId) || ownerId < 1L ||
                notificationId == null || notificationId.Length != 37 ||
                !Regex.IsMatch(notificationId, @"\Acall:[a-f0-9]{32}\z")) return null;
            return account + "|" + notificationId;
        }

        /// <summary>
        /// Keys are gathered first because removing from a Dictionary while enumerating it throws.
        /// </summary>
        private void Expire(long now) {
            var expired = new List<string>();
            foreach (var deadline in deadlines) if (deadline.Value <= now) expired.Add(deadline.Key);
            foreach (var key in expired) deadlines.Remove(key);
        }

        internal void Remember(string account, string notificationId) {
            var key = Key(account, notificationId);
            if (key == null) return;
            var now = elapsedMilliseconds();
            Expire(now);
            // A repeat Remember resets the deadline. With now = 1000 the deadline is 301000, and
            // it saturates at long.MaxValue instead of overflowing.
            deadlines[key] = now > long.MaxValue - RetentionMilliseconds ? long.MaxValue : now + RetentionMilliseconds;
        }

        internal bool Contains(string account, string notificationId) {
            var key = Key(account, notificationId);
            // Input that fails validation is reported as not dismissed.
            if (key == null) return false;
            var now = elapsedMilliseconds();
            Expire(now);
            long deadline;
            return deadlines.TryGetValue(key, out deadline) && deadline > now;
        }
    }
}

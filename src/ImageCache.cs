/*
 * Caches images under string keys so each one is loaded once through a caller-supplied loader and
 * then reused. Get stamps a last-access time on every hit and insert, and TrimIfNeeded uses it to
 * drop the least recently used entries beyond capacity. Release, Clear and eviction dispose an
 * image only when its entry is owned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace ObveZa
{
    /// <summary>
    /// Lightweight image cache to avoid re-loading images repeatedly.
    /// </summary>
    internal static class ImageCache
    {
        private class Entry
        {
            public Image Image;
            /// <summary>
            /// When true, removal disposes the image, so callers must not keep using it afterwards.
            /// </summary>
            public bool Owned;
            public DateTime LastAccess;
        }

        private static readonly Dictionary<string, Entry> Map = new Dictionary<string, Entry>();
        private static readonly int Capacity = 1024;

        public static Image Get(string key, Func<Image> loader, bool owned = false)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Entry e;
            // An entry holding a null image counts as a miss, so a failed or null load is retried
            // on the next call.
            if (Map.TryGetValue(key, out e) && e != null && e.Image != null)
            {
                e.LastAccess = DateTime.Now;
                return e.Image;
            }

            Image img = null;
            try { if (loader != null) img = loader(); } catch { img = null; }
            e = new Entry { Image = img, Owned = owned, LastAccess = DateTime.Now };
            Map[key] = e;
            TrimIfNeeded();
            return img;
        }

        public static void Release(string key)
        {
            if (string.IsNullOrEmpty(key)) return;
            Entry e;
            if (!Map.TryGetValue(key, out e)) return;
            Map.Remove(key);
            if (e.Owned) { try { if (e.Image != null) e.Image.Dispose(); } catch { } }
        }

        public static void Clear()
        {
            foreach (var kv in Map.ToArray())
            {
                var e = kv.Value; if (e == null) continue;
                if (e.Owned) { try { if (e.Image != null) e.Image.Dispose(); } catch { } }
            }
            Map.Clear();
        }

        private static void TrimIfNeeded()
        {
            if (Capacity <= 0) return;
            if (Map.Count <= Capacity) return;
            // For example, with 1026 entries and capacity 1024, over is 2 and the two oldest
            // LastAccess entries are removed.
            int over = Map.Count - Capacity;
            foreach (var kv in Map.OrderBy(p => p.Value.LastAccess).Take(over).ToList())
            {
                var e = kv.Value;
                Map.Remove(kv.Key);
                if (e.Owned) { try { if (e.Image != null) e.Image.Dispose(); } catch { } }
            }
        }
    }
}

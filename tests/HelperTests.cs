/*
 * Exercises small engine helpers on the test engine. It covers the ordering and serialization
 * buffer of SRList, whole-second Unix timestamp conversions, and the reset helpers for Transform
 * and RectTransform. It also covers typed values in analytics event data and the
 * SingletonAttribute default for keeping objects across scene loads. Where destruction is
 * deferred, the test advances the engine with Engine.Frame before checking the result.
 */
using System;
using UnityEngine;
using Xunit;

namespace Blaze.Tests
{
    public class HelperTests : EngineTest
    {
        [Fact]
        public void SRListKeepsOrderThroughItsEdits()
        {
            var list = new SRList<string> { "c", "a" };
            list.Insert(0, "d");
            // At this point the list holds three items, so index 9 is past the end. The expected
            // order shows that "b" still lands last instead of throwing.
            list.Insert(9, "b");
            Assert.Equal(new[] { "d", "c", "a", "b" }, list);
            Assert.True(list.Remove("c"));
            Assert.False(list.Remove("x"));
            list.Sort(string.CompareOrdinal);
            Assert.Equal(new[] { "a", "b", "d" }, list);
            // The backing buffer has 32 slots, which is far more than the three live items, so
            // capacity is not trimmed to the count.
            Assert.Equal(32, list.Buffer.Length);

            // Clear keeps the old references until the serialization callback cleans them.
            list.Clear();
            Assert.Equal("a", list.Buffer[0]);
            list.Add("e");
            list.OnBeforeSerialize();
            // After OnBeforeSerialize, the slot after the one live item is null. The stale "a"
            // that Clear left at index 1 has been dropped.
            Assert.Equal(new[] { "e", null }, list.Buffer[..2]);

            var copy = new string[3];
            // CopyTo writes starting at index 1 of the target, leaving the slots before and after
            // untouched.
            list.CopyTo(copy, 1);
            Assert.Equal(new[] { null, "e", null }, copy);
            // The test expects the buffer to be down to a single slot by now, matching the one
            // live item.
            Assert.Single(list.Buffer);
        }

        [Fact]
        public void TimestampsRoundTripInWholeSeconds()
        {
            // This time is 90.9 s after the epoch. ToTimestamp gives 90, so the 900 ms are dropped
            // rather than rounded up.
            var time = new DateTime(1970, 1, 1, 0, 1, 30, 900);
            Assert.Equal(90, time.ToTimestamp());
            // 1,000,000,000 seconds after the epoch is 2001-09-09 01:46:40.
            Assert.Equal(new DateTime(2001, 9, 9, 1, 46, 40), TimestampExtension.ToDateTime(1000000000));
            // ToTimeSpan takes 100 ns ticks, so 10,000,000 ticks make exactly one second.
            Assert.Equal(TimeSpan.FromSeconds(1), TimestampExtension.ToTimeSpan(10000000));
        }

        [Fact]
        public void TransformExtensionsResetAndClear()
        {
            var parent = new GameObject("Parent").transform;
            for (var i = 0; i < 3; i++) new GameObject("Child").transform.SetParent(parent);
            // The children are still counted right after DestroyChildren. They are gone only after
            // the next frame, so the destruction is deferred.
            parent.DestroyChildren();
            Assert.Equal(3, parent.childCount);
            Engine.Frame();
            Assert.Equal(0, parent.childCount);

            parent.localPosition = new Vector3(1, 2, 3);
            parent.localScale = new Vector3(2, 2, 2);
            // ResetLocal restores all three parts: zero position, identity rotation and unit
            // scale.
            parent.ResetLocal();
            Assert.Equal((Vector3.zero, Quaternion.identity, Vector3.one), (parent.localPosition, parent.localRotation, parent.localScale));

            var rect = new GameObject("Rect").AddComponent<RectTransform>();
            rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.offsetMin = new Vector2(3, 4);
            // Stretch overwrites both anchors and both offsets, so the half anchor and the offset
            // set above are both cleared.
            rect.Stretch();
            Assert.Equal((Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero), (rect.anchorMin, rect.anchorMax, rect.offsetMin, rect.offsetMax));
        }

        [Fact]
        public void AnalyticsEventDataKeepsEachValueUnderItsType()
        {
            var data = new UnityAnalyticsEventData();
            data.AddLong("long", 1);
            data.AddUint32("uint", 2);
            data.AddByte("byte", 3);
            Assert.IsType<long>(data["long"]);
            Assert.IsType<uint>(data["uint"]);
            Assert.IsType<byte>(data["byte"]);
            // Each key can be added once. A second add under the same key throws, even with a
            // different value type.
            Assert.Throws<ArgumentException>(() => data.AddString("long", "again"));
        }

        [Fact]
        public void SingletonsMadeByHandAreNotKeptAcrossScenes()
        {
            Assert.True(new SingletonAttribute().DontDestroyOnLoad);
            // Setting CreateByManual turns DontDestroyOnLoad off; by default it is on.
            Assert.False(new SingletonAttribute { CreateByManual = true }.DontDestroyOnLoad);
        }
    }
}

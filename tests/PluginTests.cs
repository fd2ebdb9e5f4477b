using System.Linq;
using Burst2Flame;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PluginTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so Host.Start runs before each one.
        /// </summary>
        public PluginTests() => Host.Start();

        [Fact]
        public void LoadedPluginPatchesTheGame()
        {
            Assert.Contains("[Info   :Helldiver Tree] Helldiver Tree v0.29.8 loaded.", Host.Log);
            var ours = ScriptableObject.CreateInstance<SkillInfo>();
            ours.name = "HD_test";
            ours.SkillType = SkillType.SkillType15;
            var vanilla = ScriptableObject.CreateInstance<SkillInfo>();
            vanilla.name = "FIRE_test";
            // The skill named HD_test with SkillType15 must not appear in Sent, while the
            // FIRE_test event must still be sent.
            GameAnalyticsInitializer.TriggerSkillAddEvent(ours);
            GameAnalyticsInitializer.TriggerSkillAddEvent(vanilla);
            Assert.Contains("skill_add:FIRE_test", GameAnalyticsInitializer.Sent);
            Assert.DoesNotContain("skill_add:HD_test", GameAnalyticsInitializer.Sent);
        }
    }
}

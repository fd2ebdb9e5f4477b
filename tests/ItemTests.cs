/*
 * Checks the rifle and the armour the test hero starts with: their registration and tinted icons,
 * the bundle model swapped onto the rifle, a shot's area hit and sounds, the armour's level rules,
 * and how its plates dress the body rig and portrait rigs. Plates finds plate transforms by name
 * prefix and Head finds the renderers a helmet hides, so most checks count or inspect those. The
 * last test runs the example program as a separate process from a copy of its build output without
 * the Models folder, and reads its console output to see the vanilla fallback.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Burst2Flame;
using HelldiverTree;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    /// <summary>The R-36 Eruptor and the B-01 Tactical Armor, on the test hero who starts with both.</summary>
    public class ItemTests
    {
        /// <summary>
        /// Transform names whose skinned renderer the helmet must force off; Head returns one
        /// renderer for each name found in a rig.
        /// </summary>
        private static readonly string[] Covered = { "Hair", "Facial_Hair", "Head_Attachments", "Helmet", "Male_01_Eyebrows" };

        /// <summary>
        /// The animated body under the character, where plates are parented to bones.
        /// </summary>
        private static Transform Body(Character c) => c.PlayerMovement.AnimManager.Anim.transform;

        /// <summary>
        /// Includes inactive transforms, so plates switched off still count.
        /// </summary>
        private static Transform[] Plates(Transform rig) =>
            rig.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith(ArmorModel.PartPrefix)).ToArray();

        /// <summary>The hair, head cosmetics and eyebrows a worn helmet covers.</summary>
        private static Renderer[] Head(Transform rig) => rig.GetComponentsInChildren<Transform>(true)
            .Where(t => Covered.Contains(t.name)).Select(t => (Renderer)t.GetComponentInChildren<SkinnedMeshRenderer>(true)).ToArray();

        [Fact]
        public void EruptorIsRegisteredTintedAndHeldWithTheBundleModel()
        {
            var hero = Host.NewBattle();
            var gun = Eruptor.Info;
            Assert.Single(StandInGame.Game.Items, i => i == gun);
            Assert.Same(gun, StandInGame.Game.GetItem(Eruptor.ItemGuid));

            // Its icon (and the armour's) tinted once; a vanilla one left alone.
            var icon = IconSettings.GetItemIcon(gun).icon;
            // Icon lookup returns a different sprite from the item's own, while the repeat lookup
            // below returns the same one, so the tint is made once and reused.
            Assert.NotSame(gun.Icon, icon);
            Assert.EndsWith("(Super Earth)", icon.texture.name);
            Assert.Same(icon, IconSettings.GetItemIcon(gun).icon);
            Assert.EndsWith("(Super Earth)", IconSettings.GetItemIcon(HelldiverArmor.Info).icon.texture.name);
            var musket = StandInGame.Game.Items.First(i => i.name == "Musket");
            // A vanilla item's icon comes back as its own sprite.
            Assert.Same(musket.Icon, IconSettings.GetItemIcon(musket).icon);

            // The template's look gone, the bundle's in its place, its muzzle on the template's line of fire.
            var model = gun.ItemPrefab;
            // The rifle got its own prefab, so the template item's prefab is untouched.
            Assert.NotSame(Eruptor.Template.ItemPrefab, model);
            var look = model.transform.Find("HD_Eruptor.Model");
            Assert.NotNull(look.Find("MuzzleBrake"));
            Assert.All(model.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.transform.IsChildOf(look)));
            // Colliders must not appear anywhere in the held model.
            Assert.Empty(model.GetComponentsInChildren<Collider>(true));
            var spawn = model.GetComponentInChildren<WeaponEffectSpawn>(true).transform;
            // Within 1e-4 units, the effect spawn point sits at the bundle muzzle, converted into
            // world space through the model.
            Assert.True((look.TransformPoint(EruptorModel.Muzzle) - spawn.position).magnitude < 1e-4f);
            var theirs = Eruptor.Template.ItemPrefab.GetComponentInChildren<WeaponEffectSpawn>(true).transform.localPosition;
            // The spawn point lies in the same direction from the model root as the template's
            // spawn, within 0.01 degree, so shots leave along the template's line of fire even
            // where the distance differs.
            Assert.True(Vector3.Angle(theirs, model.transform.InverseTransformPoint(spawn.position)) < .01f);

            // The hero holds it.
            var held = hero.PlayerMovement.GetComponentInChildren<WeaponEffectSpawn>();
            // The spawn point found on the hero sits beside the bundle model, so the held weapon
            // is the swapped prefab.
            Assert.True(held.transform.parent.Find("HD_Eruptor.Model") != null);
        }

        [Fact]
        public void EruptorShotBurstsOnEveryoneNearWithItsOwnLookAndSounds()
        {
            var hero = Host.NewBattle();
            Host.Enemy("Grunt", 3, 2);
            Host.Enemy("Brute", 4, 2);
            Host.Enemy("Archer", 5, 2);
            StandInGame.AddCharacter("Buddy", 0, 3, 1);
            int sounds = AudioSource.Played.Count, log = Host.Log.Count;

            Assert.True(Host.Cast(hero, "R-36 Eruptor Shot", 3, 2));
            // From the held rifle's muzzle, as a rocket sentry's shot with the rifle's sounds.
            var shot = Object.FindObjectsOfType<TurretShot>().Single();
            var muzzle = hero.PlayerMovement.GetComponentInChildren<WeaponEffectSpawn>().transform.position;
            // The shot starts at the held rifle's muzzle, within 1e-3 units.
            Assert.True((shot.transform.position - muzzle).magnitude < 1e-3f);
            Assert.Equal(SentryKind.Rocket, shot.Kind);
            Host.Wait(.1f);
            // After 0.1 s exactly one run drives the shot; the next 3 s let it land and clean up.
            Assert.Equal(1, Host.Live<ShotRun>());
            Host.Wait(3f);

            Assert.Equal(new[] { "HD_eruptor_shot", "HD_eruptor_blast" }, Host.SoundsSince(sounds));
            var hit = Host.Log.Skip(log).Single(l => l.StartsWith("R-36 Eruptor Shot hits "));
            // Substring(23) skips "R-36 Eruptor Shot hits " (23 characters), and names are sorted,
            // so order does not matter: Brute at 4,2 and the ally Buddy at 3,1 are hit next to the
            // target, and Archer at 5,2 is not.
            Assert.Equal(new[] { "Brute", "Buddy", "Grunt" }, hit.Substring(23).TrimEnd('.').Split(", ").OrderBy(n => n));
            // Shot, run and projectile must all be gone after the 3 s.
            Assert.Equal(0, Host.Live<ShotRun>() + Host.Live<TurretShot>() + Host.Live<Projectile>());
        }

        [Fact]
        public void ArmourLevelKeepsPaceWithItsWearer()
        {
            var hero = Host.NewBattle();
            var armour = hero.EquippedItems.Single(i => HelldiverArmor.Is(i.ItemInfo));
            var gun = hero.EquippedItems.Single(i => i.ItemInfo == Eruptor.Info);
            hero.SetLevel(12);
            // At 12 the effective level and itemLevel both follow the wearer.
            Assert.Equal((12, 12), (armour.EffectiveLevel, armour.itemLevel));
            int refreshed = armour.RefreshCount;
            hero.SetLevel(42);
            // Level 42 caps both at 30, and the effects are rebuilt exactly once for the change.
            Assert.Equal((30, 30, refreshed + 1), (armour.EffectiveLevel, armour.itemLevel, armour.RefreshCount));
            // Past 30 nothing changes, so the effects aren't rebuilt.
            hero.SetLevel(50);
            Assert.Equal(refreshed + 1, armour.RefreshCount);
            hero.SetLevel(0);
            Assert.Equal(1, armour.EffectiveLevel);
            // Level 0 floors the effective level at 1, for both the armour and the rifle.
            Assert.Equal(1, gun.EffectiveLevel);
            // Carried but not worn: its level follows, its effects aren't refreshed.
            hero.Equip(StandInGame.Game.Items.First(i => i.name == "Leather Armor"));
            hero.SetLevel(20);
            // Level 20 is under the cap, so the unworn armour reads 20; the counter is compared
            // with two above the first mark.
            Assert.Equal((20, refreshed + 2), (armour.EffectiveLevel, armour.RefreshCount));
        }

        [Fact]
        public void ArmourDressesTheWearerAndFollowsTheHelmet()
        {
            var hero = Host.NewBattle();
            var body = Body(hero);
            Host.Wait(.1f);
            // Every part of the bundle on its bone, the helmet on the head covering the hair and cosmetics.
            Assert.Equal(19, Plates(body).Length);
            // After the first seven characters, the text up to the first double underscore is the
            // bone name, and each plate must hang from that bone.
            Assert.All(Plates(body), p => Assert.Equal(p.name.Substring(7).Split("__")[0], p.parent.name));
            Assert.All(Head(body), r => Assert.True(r.forceRenderingOff));
            Assert.Equal(5, Head(body).Length);
            // The face mesh itself stays visible; only hair and head cosmetics are hidden.
            Assert.False(body.GetComponentsInChildren<SkinnedMeshRenderer>().First(r => r.name == "Chr_Head_Male_01").forceRenderingOff);

            hero.SetHelmHidden(true);
            Assert.Equal(18, Plates(body).Length);
            Assert.DoesNotContain(Plates(body), p => p.parent.name == "Head");
            Assert.All(Head(body), r => Assert.False(r.forceRenderingOff));
            hero.SetHelmHidden(false);
            Assert.Equal(19, Plates(body).Length);
            Assert.All(Head(body), r => Assert.True(r.forceRenderingOff));

            // Dressing again never stacks; another armour undresses, and the head shows again for good.
            hero.Equip(HelldiverArmor.Info);
            // Equipping the worn armour again still gives 19 plates, not 38.
            Assert.Equal(19, Plates(body).Length);
            hero.Equip(StandInGame.Game.Items.First(i => i.name == "Leather Armor"));
            Host.Wait(.1f);
            Assert.Empty(Plates(body));
            // Taking the armour off also removes the visibility component from the body.
            Assert.Null(body.GetComponent<PlateVisibility>());
            Assert.All(Head(body), r => Assert.False(r.forceRenderingOff));

            // A character with no body rig: logged, nothing put on.
            var ghost = StandInGame.Logic.Spawn(new Character { CharacterName = "Ghost" }, StandInGame.Hex(2, 2));
            ghost.Equip(HelldiverArmor.Info);
            // With no skinned body to dress, the warning names the character, the rig object and
            // the item.
            Assert.Contains("[Warning:Helldiver Tree] Ghost: no skinned body under 'Character Ghost': B-01 Tactical Armor plates not shown.", Host.Log);
            Assert.Empty(Plates(ghost.PlayerMovement.transform));
        }

        [Fact]
        public void PortraitRigsAreDressedLikeTheWearer()
        {
            var hero = Host.NewBattle();
            var maker = StandInGame.IconMaker;
            var rigs = new[] { maker.characterPortraitModelForInventory.transform, maker.characterPortraitModelForIcons.transform };
            try
            {
                // The kneeled mannequin sync dresses rigs[0] and the portrait sync dresses
                // rigs[1], matching the later checks.
                maker.SyncCharacter(hero, ModelType.Mannequin_kneeled);
                maker.SyncCharacter(hero, ModelType.Portrait);
                Assert.All(rigs, r => Assert.Equal(19, Plates(r).Length));
                Assert.All(rigs, r => Assert.All(Head(r), h => Assert.True(h.forceRenderingOff)));
                hero.SetHelmHidden(true);
                maker.SyncCharacter(hero, ModelType.Portrait);
                Assert.Equal(18, Plates(rigs[1]).Length);
                Assert.All(Head(rigs[1]), h => Assert.False(h.forceRenderingOff));
                hero.Unequip(HelldiverArmor.Info);
                maker.SyncCharacter(hero, ModelType.Mannequin_kneeled);
                Assert.Empty(Plates(rigs[0]));
            }
            finally
            {
                // Runs even when an assertion above throws: the armour comes off, both rigs are
                // synced bare and deactivated, and the check after the block proves no visibility
                // component is left.
                hero.Unequip(HelldiverArmor.Info);
                foreach (var type in new[] { ModelType.Mannequin_kneeled, ModelType.Portrait }) maker.SyncCharacter(hero, type);
                foreach (var r in rigs) r.gameObject.SetActive(false);
            }
            Assert.All(rigs, r => Assert.Null(r.GetComponent<PlateVisibility>()));
        }

        [Fact]
        public void PlatesHideWhileTheBodyIsNotDrawn()
        {
            var hero = Host.NewBattle();
            var body = Body(hero);
            var plates = Plates(body).Select(p => p.GetComponentInChildren<Renderer>(true)).ToList();
            var hair = Head(body)[0];
            // A redeploy: the Hellpod hides the body until it lands.
            hero.SetHealth(.5f);
            // Half health first, then a redeploy performed directly through PerformAction rather
            // than Host.Cast.
            hero.PerformAction(Registry.Actions.First(a => a.name == "Reinforce Redeploy"), hero.Cell, null, false, false, true, false, true, null, 0f, -1);
            Host.Wait(.3f);
            Assert.Equal(1, Host.Live<HellpodDrop>());
            // While the hellpod is falling, every plate renderer is disabled along with the hidden
            // body.
            Assert.All(plates, r => Assert.False(r.enabled));
            Host.Wait(4f);
            Assert.Equal(0, Host.Live<HellpodDrop>());
            // After landing, plates are both enabled and not forced off.
            Assert.All(plates, r => Assert.True(r.enabled && !r.forceRenderingOff));
            // The helmet keeps the hair hidden, whoever shows it.
            hair.forceRenderingOff = false;
            Host.Wait(.1f);
            // Turning the hair back on is undone within 0.1 s while the helmet is worn.
            Assert.True(hair.forceRenderingOff);
        }

        [Fact]
        public void WithoutTheBundleTheGunAndArmourFallBackToVanillaLooks()
        {
            // The example run from a copy of its output without Models/ (the bundle is looked for once a process).
            var from = AppContext.BaseDirectory.Replace(Path.Combine("tests", "bin"), Path.Combine("example", "bin"));
            // A new GUID in the folder name keeps each run's copy separate.
            var to = Path.Combine(Path.GetTempPath(), "helldivertree-nobundle-" + Guid.NewGuid().ToString("N"));
            // Skips every file under Models, which holds the bundle the program looks for.
            foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories).Where(f => !f.Contains(Path.Combine(from, "Models"))))
            {
                var copy = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            // Uses the host that runs the tests when DOTNET_HOST_PATH is set, otherwise dotnet
            // from the path.
            var run = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", "Example.dll")
                { WorkingDirectory = to, RedirectStandardInput = true, RedirectStandardOutput = true });
            run.StandardInput.Write("equip Bram B-01\ncast R-36 Eruptor Shot 3 2\nwait 2\nsounds\nscene 12\nquit\n");
            // Closing input ends the command stream after quit.
            run.StandardInput.Close();
            // Output is read to the end before waiting, so the child cannot stall on a full output
            // pipe while the test waits.
            var output = run.StandardOutput.ReadToEnd();
            // Up to 60 s for the process to exit before the test fails.
            Assert.True(run.WaitForExit(60000));
            Directory.Delete(to, true);

            Assert.Contains("helldiver.bundle: the Helldiver's gun and armor use vanilla looks.", output);
            Assert.Contains("Bram (level 1) wears B-01 Tactical Armor", output);
            // Neither plate parts nor the bundle rifle model may show in the scene listing.
            Assert.DoesNotContain(ArmorModel.PartPrefix, output);
            Assert.DoesNotContain("HD_Eruptor.Model", output);
            // A clone of the vanilla Musketoon stands in for the rifle's look.
            Assert.Contains("Musketoon(Clone)", output);
            Assert.Contains("R-36 Eruptor Shot hits Grunt.", output);
            // Without the bundle the shot still hits and plays its blast clip.
            Assert.Contains("HD_eruptor_blast", output);
        }
    }
}

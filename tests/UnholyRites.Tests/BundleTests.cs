/*
 * Drives the example host with text commands to check what the plug-in does with its bundled staff
 * model and voxel shader. The first test runs the host in this process through Start and Run from
 * HostJobsTests, and follows the staff pose by reading StaffPose's private static _playingClip
 * through reflection, so it depends on that field's name. The second copies the build output to a
 * fresh temporary folder, empties or removes the bundles there, runs the example as a separate
 * dotnet process fed on standard input, and checks its console output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using UnholyRites.Staves;
using UnityEngine;
using Xunit;
using static UnholyRites.Tests.HostJobsTests;

namespace UnholyRites.Tests
{
    /// <summary>The staff model and the voxel shader, from the asset bundles beside the plug-in, through the example host.</summary>
    public class BundleTests
    {
        [Fact]
        public void ADrawnStaffHoldsTheBundledModelOnTheDonorsArmsInTheBosPoseAndTwirlsOnEachCast()
        {
            var (host, log) = Start();
            using (host)
            {
                Run(host, "give staff", "inscribe UNDEFINED1 fireball", "draw UNDEFINED1", "frames 40");
                GameObject held = host.Equipment.CurrentHoldable.gameObject;
                // Single throws unless exactly one renderer, inactive ones included, has this
                // name; that renderer must remain but hold no mesh.
                Assert.Null(held.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "Weapon_FlickerZip_Mesh").sharedMesh);
                Assert.Contains("Staff pose: 5 arm bones matched, 0 of the Bo's without a match.", log.ToString());
                MeshFilter model = held.GetComponentsInChildren<MeshFilter>(true).Single();
                Assert.Equal(("UnholyRites_Staff_Mesh", "UnholyRites_StaffMount", "UnholyRites_Staff"),
                    (model.sharedMesh.name, model.transform.parent.name, model.GetComponent<MeshRenderer>().sharedMaterial.name));

                Vector3 before = model.transform.position;
                Run(host, "set Staff/ModelPosition 0, 0.1, 0", "frames 1");
                // The offset should move the model by 0.1; the comparison is to three decimals, so
                // any distance that rounds to 0.100 passes.
                Assert.Equal(0.1f, (model.transform.position - before).magnitude, 3);

                // Each cast plays the Bo's thrust, then the hold comes back; the hold is the clip the setting names.
                FieldInfo playing = typeof(StaffPose).GetField("_playingClip", BindingFlags.NonPublic | BindingFlags.Static);
                Assert.Equal(StaffPose.Idle, playing.GetValue(null));
                Run(host, "fire 2");
                Assert.Equal(StaffPose.Cast, playing.GetValue(null));
                // Sixty frames are expected to cover the thrust, after which the hold clip plays
                // again.
                Run(host, "frames 60");
                Assert.Equal(StaffPose.Idle, playing.GetValue(null));
                Run(host, "fire 2");
                Assert.Equal(StaffPose.Cast, playing.GetValue(null));
                // The cast is still playing when the setting changes; the hold that follows is the
                // clip named from it with the Bo_ prefix.
                Run(host, "set Developer/StaffPoseClip Swing2Handed", "frames 60");
                Assert.Equal("Bo_Swing2Handed", ((AnimationClip)playing.GetValue(null)).name);
            }
        }

        [Fact]
        public void WithAnEmptyStaffBundleAndNoVoxelBundleTheStaffKeepsTheDonorsModelAndTheStandInDraws()
        {
            // A copy of the example and the plug-in, the staff bundle emptied and the voxel bundle taken away.
            string dir = Path.Combine(Path.GetTempPath(), "unholy-rites-" + Guid.NewGuid().ToString("N"));
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(dir, Path.GetRelativePath(AppContext.BaseDirectory, file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            // The file is present but empty: the message below expects it to load and then list no
            // assets.
            File.WriteAllText(Path.Combine(dir, "unholyrites-staff.bundle"), "");
            File.Delete(Path.Combine(dir, "unholyrites-voxel.bundle"));
            var start = new ProcessStartInfo("dotnet", "\"" + Path.Combine(dir, "UnholyRites.Example.dll") + "\"")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            string output;
            using (Process example = Process.Start(start))
            {
                // Closing input ends the command stream, so the example can finish and ReadToEnd
                // can return.
                example.StandardInput.Write("give staff\ninscribe UNDEFINED1 sigil\ndraw UNDEFINED1\nlook 0 0 8\nframes 1\nfire 10\n");
                example.StandardInput.Close();
                // Reading all output before WaitForExit keeps a full output pipe from stalling the
                // child while this waits.
                output = example.StandardOutput.ReadToEnd();
                example.WaitForExit();
            }
            // The folder is deleted before the assertions, so a failed assert leaves no folder
            // behind.
            Directory.Delete(dir, true);

            Assert.Contains("The staff keeps the model it was cloned from: '" + Path.Combine(dir, "unholyrites-staff.bundle")
                + "' loaded but holds no staff mesh ('UnholyRites_Staff_Mesh' or 'UnholyRites_Staff_Mesh_<staff>'). Assets found: .", output);
            Assert.Contains("Voxel backend 'custom' unavailable: 'unholyrites-voxel.bundle' was not found next to the plugin.", output);
            Assert.Contains("Voxel backend is now 'standin' — 'custom' is unavailable.", output);
            // The sigil's second range, drawn from where the vortex's ends, is beyond the stand-in.
            Assert.Contains("Voxel backend 'standin' was asked to draw from offset 400 and cannot.", output);
        }
    }
}

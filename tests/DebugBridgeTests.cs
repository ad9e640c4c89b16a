/*
 * Checks the debug bridge, which reads commands from a file in the config folder and appends each
 * command and its answer to an output file. Each command is echoed after "> ", a blank line is
 * skipped, and a command that throws gives an ERROR line while the lines after it still run. The
 * last test starts the program as a separate process to show that, with the Debug setting off,
 * neither file is read or written.
 */
using System.Diagnostics;
using System.IO;
using Example;
using Xunit;

namespace EnemyTransform.Tests
{
    public class DebugBridgeTests : GameTest
    {
        [Fact]
        public void CommandFileIsRunLineByLineAndConsumed()
        {
            Game.Start();
            // The output file keeps growing across tests, so only the text past its current length
            // is compared.
            long start = File.Exists(Driver.OutPath) ? new FileInfo(Driver.OutPath).Length : 0;
            File.WriteAllText(Driver.CmdPath, "unlock Filth\nlock NotAType\n\nstatus\n");
            // The bridge reads the file as frames pass, so time has to pass before its answer can
            // be read.
            Game.Run("wait 0.5");
            Assert.False(File.Exists(Driver.CmdPath));
            string answer = File.ReadAllText(Driver.OutPath).Substring((int)start);
            Assert.StartsWith("> unlock Filth\nunlocked\n> lock NotAType\nERROR System.ArgumentException", answer);
            // The status line gives the scene, V1's position, health and whether a form is active,
            // and ends with the selected type and the unlocked list.
            Assert.Contains("\n> status\nscene=Level 0-1 v1=(0.00, 0.00, 0.00) hp=100 active=False", answer);
            Assert.EndsWith("sel=Filth unlocked=Filth\n", answer);
        }

        [Fact]
        public void UnknownWordsAndTransformations()
        {
            Game.Start();
            Assert.EndsWith("> fly away\nunknown command\n", Driver.Command("fly away"));
            Game.Become(EnemyType.Filth);
            // During a form, status also gives the form's type, its health as current/max, and the
            // camera view.
            Assert.Contains("active=True form=Filth hp=5/5 view=1st", Driver.Command("status"));
        }

        [Fact]
        public void LevelLoadsTheLevelAnewAndTheFormIsLost()
        {
            Game.Start();
            Game.Become(EnemyType.Filth);
            GunControl before = GunControl.Instance;
            int mark = Game.Mark;
            // Loading a level ends the form with LOST FORM and builds a new GunControl, and the
            // slot key must still put the device in the seventh slot of that new one.
            Assert.EndsWith("> level Level 0-2\nloading Level 0-2\n", Driver.Command("level Level 0-2"));
            Assert.Contains("Transformation ended: LOST FORM", Game.LogSince(mark));
            Assert.False(Transformation.Instance.Active);
            Assert.NotSame(before, GunControl.Instance);
            Game.Run("key Digit7");
            Assert.Equal("Wrist Device", GunControl.Instance.currentWeapon.name);
            Assert.Same(GunControl.Instance.slots[6][0], GunControl.Instance.currentWeapon);
        }

        [Fact]
        public void WithTheSettingOffTheFileStaysUnread()
        {
            // A separate game root gives the child process its own config, with the setting off,
            // apart from the shared one.
            string root = Path.Combine(Game.Root, "off");
            string config = Path.Combine(root, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, Plugin.Guid + ".cfg"), "[Debug]\nEnabled = false\n");
            File.WriteAllText(Path.Combine(config, "Ultratrix.cmd"), "unlockall\n");
            var start = new ProcessStartInfo("dotnet", Path.Combine(System.AppContext.BaseDirectory, "Example.dll"))
                { WorkingDirectory = root, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (Process p = Process.Start(start))
            {
                p.StandardInput.WriteLine("wait 1");
                p.StandardInput.WriteLine("quit");
                string log = p.StandardOutput.ReadToEnd();
                // The child gets up to 60 seconds to quit. Zero unlocked shows that the unlockall
                // command in the file never ran.
                Assert.True(p.WaitForExit(60000));
                Assert.Contains("loaded. 0 enemies unlocked.", log);
            }
            Assert.True(File.Exists(Path.Combine(config, "Ultratrix.cmd")));
            Assert.False(File.Exists(Path.Combine(config, "Ultratrix.out")));
        }
    }
}

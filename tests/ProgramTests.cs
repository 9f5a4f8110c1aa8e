using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace MubPack.Tests
{
	public class ProgramTests : IDisposable
	{
		// xunit makes a new instance for each test, so each runs in a folder of its own.
		readonly string dir = Path.Combine(Path.GetTempPath(), "mubpack-" + Guid.NewGuid().ToString("N"));

		public ProgramTests()
		{
			Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		// Runs the built MubPack.dll as its own process in a fresh folder, as a user runs it;
		// the program keeps static lists and ends with Environment.Exit on a refusal.
		string Run(params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("dotnet");
			psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "MubPack.dll"));
			foreach (string a in args)
			{
				psi.ArgumentList.Add(a);
			}
			psi.WorkingDirectory = dir;
			psi.RedirectStandardOutput = true;
			psi.StandardOutputEncoding = Encoding.UTF8;

			using Process p = Process.Start(psi);
			Task<string> output = p.StandardOutput.ReadToEndAsync();
			// A run that hangs is killed, so the test fails instead of filling the disk.
			bool exited = p.WaitForExit(10000);
			if (!exited)
			{
				p.Kill(true);
			}
			Assert.True(exited, "MubPack did not finish");
			return output.Result.Replace("\r\n", "\n");
		}

		void WriteList(params string[] names)
		{
			File.WriteAllText(Path.Combine(dir, "list.txt"), string.Join("\n", names) + "\n");
		}

		[Fact]
		public void PacksListIntoBanksAndWritesAsmHeaderAndTable()
		{
			// 7 + 0x7FF9 bytes fit raw, but padded to whole words they pass 0x8000; padded,
			// 0x7FFA + 6 fill bank 1 exactly. A dot directory and a name with no dot get labels.
			File.WriteAllBytes(Path.Combine(dir, "first.mub"), new byte[7]);
			File.WriteAllBytes(Path.Combine(dir, "second"), new byte[0x7FF9]);
			File.WriteAllBytes(Path.Combine(dir, "third.mub"), new byte[] { 1, 2, 3, 4, 5 });
			WriteList("./first.mub", "second", "third.mub");

			string output = Run("list.txt");

			Assert.Contains("Pack 0 : 0:7 \n", output);
			Assert.Contains("Pack 1 : 1:32761  2:5 \n", output);

			string bank0 = File.ReadAllText(Path.Combine(dir, "mucom88mdz_mub00.s"));
			string bank1 = File.ReadAllText(Path.Combine(dir, "mucom88mdz_mub01.s"));
			Assert.Contains("\t.global MUB_first\nMUB_first:\n", bank0);
			Assert.DoesNotContain("MUB_second", bank0);
			Assert.Contains("\t.global MUB_second\nMUB_second:\n", bank1);
			Assert.Contains("\t.global MUB_third\nMUB_third:\n\tdc.w\t0x0102,0x0304,0x0500\n", bank1);
			Assert.False(File.Exists(Path.Combine(dir, "mucom88mdz_mub02.s")));

			string header = File.ReadAllText(Path.Combine(dir, "mucom88mdz_mub.h"));
			Assert.Contains("enum{\n\tMUB_ID_FIRST,\n\tMUB_ID_SECOND,\n\tMUB_ID_THIRD,\n\tMUB_NUM\n};\n", header);

			string table = File.ReadAllText(Path.Combine(dir, "mucom88mdz_mub.c"));
			Assert.Contains("extern const u8 MUB_first[0x0007];\nextern const u8 MUB_second[0x7ff9];\nextern const u8 MUB_third[0x0005];\n", table);
			Assert.Contains("Mucom88mdz_mub_tbl[MUB_NUM] = {\n\tMUB_first,\n\tMUB_second,\n\tMUB_third,\n};\n", table);
			Assert.Contains("Mucom88mdz_mub_name_tbl[MUB_NUM] = {\n\t\"first\",\n\t\"second\",\n\t\"third\",\n};\n", table);
		}

		[Theory]
		[InlineData(null, "big.mub", "Num:0\n")]
		[InlineData("nolist.txt", "big.mub", "ファイルが存在しません\n")]
		[InlineData("list.txt", "missing.mub", "missing.mubが存在しません\n")]
		[InlineData("list.txt", "big.mub", "big.mubのサイズが0x8000を超えています。\n")]
		public void RefusesWithItsMessageAndWritesNothing(string listFile, string listed, string message)
		{
			File.WriteAllBytes(Path.Combine(dir, "big.mub"), new byte[0x8001]);
			WriteList(listed);

			string output = listFile == null ? Run() : Run(listFile);

			Assert.Contains(message, output);
			Assert.Empty(Directory.GetFiles(dir, "mucom88mdz_mub*"));
		}
	}
}

/*
 * Packs the music data files named in a list file into assembler banks and C tables for a Genesis
 * build. Main reads the list into mubfiles, then ParseMubFiles checks each file, records its size
 * in the parallel mubfile_size list, groups file indices into banks of at most 0x8000 bytes in
 * packs_id, and writes one .s file per bank. OutMubTo68kAsm turns each file's bytes into a
 * labelled dc.w block. OutMubHeader and OutMubTable then write a header enum and a C source whose
 * tables follow the same order. All state lives in the static lists, so ParseListFile must run
 * before ParseMubFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;

namespace MubPack
{
    class Program
    {
		/// <summary>
		/// Paths in list-file order; a path's index is also its index in mubfile_size and its
		/// position in the header enum.
		/// </summary>
		public static List<string> mubfiles = new List<string>();
		public static List<long> mubfile_size = new List<long>();
		public static List<long> packs_size = new List<long>();
		/// <summary>
		/// One list per bank, each holding indices into mubfiles in ascending order; banks are
		/// numbered by position.
		/// </summary>
		public static List<List<int>> packs_id = new List<List<int>>();
		/// <summary>
		/// Prefix for every generated file name, e.g. mucom88mdz_mub.c, mucom88mdz_mub.h and
		/// mucom88mdz_mub00.s.
		/// </summary>
		public static string OutFileBase = "mucom88mdz";

		/// <summary>
		/// 指定したMubをバイナリにして、アセンブラに
		/// 
		/// 指定方法
		/// bintosMub.exe filelist.txt
		/// </summary>
		/// <param name="args"></param>
		static void Main(string[] args)
		{
			Console.WriteLine("Num:{0}", args.Count());

			// With any other argument count the program prints the count and ends without writing
			// output.
			if(args.Count() != 1) 
            {
				return;
            }

			ParseListFile(args);
			ParseMubFiles();
		}

		static void ParseMubFiles()
        {
			// All files are validated before packing, so a missing or oversized file stops the
			// process before any output file is opened.
			for( int i=0;i<mubfiles.Count;i++)
            {
				if (File.Exists(mubfiles[i]))
				{
					FileInfo f = new FileInfo(mubfiles[i]);

					if (f.Length > 0x8000)
					{
						Console.WriteLine("{0}のサイズが0x8000を超えています。", mubfiles[i]);
						Environment.Exit(0);
					}

					mubfile_size.Add(f.Length);
				}
				else
				{
					Console.WriteLine("{0}が存在しません", mubfiles[i]);
					Environment.Exit(0);
				}
			}

			int packindex = 0;
			long sum;
			sum = 0;
			// The first bank is created up front so the first file always has a bank; an empty
			// list still leaves one empty bank, which yields an .s file with only its header
			// lines.
			packs_id.Add(new List<int>());

			for( int i=0;i<mubfiles.Count;i++)
            {
				// Greedy first-fit in list order: a file that would push the bank past 0x8000
				// bytes, counting the zero byte that pads an odd length, starts a new bank. Files
				// are never reordered, so banks may be underfilled.
				// Every file is at most 0x8000, so each bank always holds at least one.
				if( (sum+(mubfile_size[i]+1)/2*2) > 0x8000)
                {
					packs_id.Add(new List<int>());

					packindex++;
					sum = 0;
				}
				packs_id[packindex].Add(i);
				// Example: sizes 0x5001 and 0x3000; the first counts as 0x5002, then
				// 0x5002+0x3000=0x8002 exceeds 0x8000, so the second file starts bank 1.
				sum += (mubfile_size[i]+1)/2*2;
            }


			for(int i = 0;i<packs_id.Count;i++)
            {
				Console.Write("Pack {0} :",i);
				for( int j = 0;j< packs_id[i].Count; j++)
                {
					Console.Write(" {0}:{1} ", packs_id[i][j], mubfile_size[packs_id[i][j]]);
				}
				Console.WriteLine("");
            }

			string tablefilename = OutFileBase + "_mub.c";
			string outfilename_header = OutFileBase + "_mub.h";
			UTF8Encoding enc = new UTF8Encoding(false);
			StreamWriter fc = new StreamWriter(tablefilename, false, enc);
			StreamWriter fh = new StreamWriter(outfilename_header, false, enc);

			for( int j=0;j<packs_id.Count;j++)
            {
				// The bank number is zero-padded to two digits, so bank 3 writes
				// mucom88mdz_mub03.s.
				StreamWriter fs = new StreamWriter(OutFileBase +"_mub" + string.Format("{0:00}", j) + ".s", false, enc);
				fs.Write("* このファイルはbintosMubで自動生成しています\n");
				fs.Write("\t.text\n\n");
				// Each bank's data starts on a 32 KiB boundary; since a bank's padded total is at
				// most 0x8000, its files stay within one such block.
				fs.Write("\t.align  32768\n\n");


				for (int i = 0; i < packs_id[j].Count; i++)
				{

					string filename = mubfiles[packs_id[j][i]];
					FileStream fi = new FileStream(filename, FileMode.Open, FileAccess.Read);

					long len = fi.Length;

					byte[] buf = new byte[len];
					int size2;
					int sizeleft = (int)len;
					int offset = 0;

					// Read may return fewer bytes than asked, so this loops in chunks of up to
					// 1024 until the whole length is in buf.
					while (sizeleft > 0)
					{
						size2 = fi.Read(buf, offset, Math.Min(1024, sizeleft));
						offset += size2;
						sizeleft -= size2;
					}

					OutMubTo68kAsm(fs, buf, (int)len, filename);

					fi.Dispose();

				}

				fs.Close();
			}

			// The header and table are written after all banks, from the full lists.
			OutMubHeader(fh);
			OutMubTable(fc);

			fc.Dispose();
			fh.Dispose();
		}

		public static void OutMubTo68kAsm(StreamWriter fs, byte[] buf, int buflen, string filestr)
		{
			// The symbol is the file name, without its directory part, up to its first dot. Two
			// files sharing that prefix produce duplicate symbols.
			string lsym = Path.GetFileName(filestr).Split('.')[0];

			fs.Write("\t.global MUB_{0}\n", lsym);
			fs.Write("MUB_{0}:\n", lsym);

			int p = 0;
			int linenum = 16;
			int dumpsize = 2;
			string dotw = "w";

			// nokori counts bytes still to emit; linebyte is the byte count for the current dc.w
			// line.
			int nokori = buflen,linebyte;

			while(p != buflen)
            {
				// Full lines hold 16 bytes (8 words) while at least 16 bytes remain.
				if( (nokori / linenum) !=0)
                {
					linebyte = linenum;
				}
				else
                {
					// The last short line rounds the remainder up to even: 5 left gives 5+1=6,
					// then 6/2*2=6, so three words.
					linebyte = nokori % linenum;
					linebyte += dumpsize - 1;
					linebyte = (linebyte/dumpsize) * dumpsize;
				}

				fs.Write("\tdc.{0}\t",dotw);

				for( int ii=0;ii<linebyte/dumpsize;ii++)
                {
					if (ii != 0)
					{
						fs.Write(",");
					}

					fs.Write("0x");

					for (int jj = 0; jj < dumpsize;jj++)
					{ 
						if(p!=buflen)
						{ 
							fs.Write("{0:x2}", buf[p++]);
							nokori--;
                        }
						else
						{
							// Past the end a zero byte pads the final word, so bytes 01 02 03 04
							// 05 become 0x0102,0x0304,0x0500. An empty buffer writes only the
							// label.
							fs.Write("{0:x2}", 0);
						}
					}
				}

				fs.Write("\n");
			}

			fs.Write("\n");
		}

		public static void OutMubHeader(StreamWriter fh)
		{
			//	ドライバ作成側から使いやすいようId指定
			fh.Write("//------------------------------------------------\n");
			fh.Write("// このファイルはbintosMubで自動生成しています\n");
			fh.Write("//------------------------------------------------\n");
			fh.Write("#ifndef _MUCOM88MDZ_MUB_H_\n");
			fh.Write("#define _MUCOM88MDZ_MUB_H_\n");

			fh.Write("#include <genesis.h>\n\n");

			fh.Write("enum{\n");
			for (int i = 0; i < mubfiles.Count; i++)
			{
				string lsym = Path.GetFileName(mubfiles[i]).Split('.')[0];
				// Enum names are upper-cased, while assembler labels and C table entries keep the
				// file name's case.
				lsym = lsym.ToUpper();

				fh.Write("\tMUB_ID_{0},\n", lsym);
			}
			fh.Write("\tMUB_NUM\n");
			fh.Write("};\n");
			fh.Write("\n");

			fh.Write("extern const u8* Mucom88mdz_mub_tbl[MUB_NUM];\n");
			fh.Write("extern const s8* Mucom88mdz_mub_name_tbl[MUB_NUM];\n");
			fh.Write("\n");

			fh.Write("#endif /* _MUCOM88MDZ_H_ */\n");
			fh.Write("//------------------------------------------------\n");
			fh.Write("//------------------------------------------------\n");
		}

		public static void OutMubTable(StreamWriter fc)
		{


			fc.Write("//------------------------------------------------\n");
			fc.Write("// このファイルはbintosMubで自動生成しています\n");
			fc.Write("//------------------------------------------------\n");
			fc.Write("#include <genesis.h>\n");
			fc.Write("#include \"mucom88mdz_mub.h\"\n");
			fc.Write("\n");

			for (int i = 0; i < mubfiles.Count; i++)
			{
				FileStream fi = new FileStream(mubfiles[i], FileMode.Open, FileAccess.Read);
				int buffsize = (int)fi.Length;

				string lsym = Path.GetFileName(mubfiles[i]).Split('.')[0];

				// The array length is the exact file size in four hex digits, e.g. 0x1a2b; the
				// assembled block may be one padding byte longer.
				fc.Write("extern const u8 MUB_{0}[0x{1:x4}];\n", lsym, buffsize);
				fi.Dispose();
			}
			fc.Write("\n");


			fc.Write("const u8* Mucom88mdz_mub_tbl[MUB_NUM] = {\n");
			// Walking banks in order visits indices 0..n-1 in list order, so each table entry
			// lines up with the header enum id of the same file.
			for (int j = 0; j < packs_id.Count; j++)
			{
				for (int i = 0; i < packs_id[j].Count; i++)
				{
					string lsym = Path.GetFileName(mubfiles[packs_id[j][i]]).Split('.')[0];

					fc.Write("\tMUB_{0},\n", lsym);
				}
			}
			fc.Write("};\n\n");

			fc.Write("const s8* Mucom88mdz_mub_name_tbl[MUB_NUM] = {\n");
			for (int j = 0; j < packs_id.Count; j++)
			{
				for (int i = 0; i < packs_id[j].Count; i++)
				{
					string lsym = Path.GetFileName(mubfiles[packs_id[j][i]]).Split('.')[0];

					fc.Write("\t\"{0}\",\n", lsym);
				}
			}
			fc.Write("};\n\n");

			fc.Write("//------------------------------------------------\n");
			fc.Write("//------------------------------------------------\n");


			return;
		}

		static void ParseListFile(string[] args)
        {

			string filename_list = args[0];

			if (File.Exists(filename_list))
			{
				StreamReader re = new StreamReader(filename_list, Encoding.GetEncoding("utf-8"));

				// Every line, including a blank one, becomes a path; ParseMubFiles later stops the
				// process on any path that does not exist.
				while (re.Peek() != -1)
				{
					mubfiles.Add(re.ReadLine());
				}

				re.Close();

				for (int i = 0; i < mubfiles.Count(); i++)
				{
					Console.WriteLine(mubfiles[i]);
				}
			}
			else
			{
				Console.WriteLine("ファイルが存在しません");
				Environment.Exit(0);
			}

			return;
		}
	}
}

/*
 * Applies a byte patch to the file passed as the first argument, choosing the patch by the file's
 * CRC32. The checksum is searched for in GameList.txt beside the executable, and the lines that
 * follow that entry are parsed into parallel lists of offset, old byte and new byte. After an
 * optional backup, Patch checks every old byte and writes the new bytes only if all of them match.
 * StringRegular does the regex parsing, and every outcome is reported through a message box.
 */
using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Windows.Forms;

namespace OpenPatch
{
	/// <summary>
	/// メインクラス
	/// </summary>
	class EMain
	{
		/// <summary>
		/// メインエントリポイント
		/// </summary>
		/// <param name="args"></param>
		static void Main(string[] args)
		{
			//ファイルの指定がなければ処理しない
			if(args.Length == 0)
			{
				MessageBox.Show(@"ファイルをドロップしてください。", "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}

			// The backup keeps the directory but swaps the extension, so "C:\g\game.bin" becomes
			// "C:\g\game.BAK"; an existing .BAK is overwritten if the user says Yes.
			string fileName = args[0];
			string backupName = Path.GetFileNameWithoutExtension(fileName) + ".BAK";
			string dirPath	  = Path.GetDirectoryName (fileName);
			string backupPath = Path.Combine(dirPath, backupName);

			CRCManagerClass crcM = new CRCManagerClass();
			if(!File.Exists(fileName))
			{
				MessageBox.Show(@"ファイルが見つかりません。", "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}
			try
			{
				string crc = "";
				// The file is opened read-only just for the checksum and is closed before the
				// read-write open below.
				using(FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read))
				{
					crc = crcM.GetCRC32(fs);
					fs.Close();
				}
				//	GameList.txtから同じファイルを探す
				//	 指定のファイルから1行づつ読み、1行からCRCを探す。
				//	 GameList.txt を１行ごと検索する
				string strName = null;
				{
					ArrayList address = new ArrayList();
					ArrayList oldData = new ArrayList();
					ArrayList newData = new ArrayList();
					{
						string listPath = Path.Combine(Application.StartupPath, @"GameList.txt");
						using(StreamReader sr = new StreamReader(listPath, Encoding.GetEncoding("Shift_JIS")))
						{
							// i holds the 1-based number of the line last read, so the error
							// messages give the line that failed to parse.
							long i = 1;
							string line = null;
							while((line = sr.ReadLine()) != null)
							{
								// The line is upper-cased before the search, and the CRC may
								// appear anywhere in it; the first matching line wins.
								if(0 <= line.ToUpper().LastIndexOf(crc))
								{
									strName = line;
									break;
								}
								i++;
							}
							if(strName == null)
							{
								MessageBox.Show(@"TEXTに" + crc + @"が見つかりません。", "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Stop);
								return ;
							}

							//指定のファイルが見つかったら次の行から空行までパッチコードを抜き取る
							//パッチコードは以下の様に記述されている（扱える）事を想定する
							//003896C0 121919	// 0018
							//行頭にはパッチがあたるアドレス
							//続いて書き換えるデータ。前半が旧データ、後半が新データ
							//旧データと新データは同じ長さでなければならない
							StringRegular regular = new StringRegular();
							// The patch block ends at the first truly empty line or at end of
							// file; a line holding only spaces is not empty and is reported as a
							// parse failure.
							while((line = sr.ReadLine()) != null && line != "")
							{
								i++;
								if(regular.Match(line, @"^[0-9A-Fa-f]+"))
								{
									// "00001000 AABBCCDD" gives offset 0x1000; an offset longer
									// than eight hex digits makes Convert throw, which the outer
									// catch reports.
									int addr = Convert.ToInt32(regular.Replace(line, @"^([0-9A-Fa-f]+).*$", "$1"), 16);
									// A trailing "//" comment is cut off first.
									string patchData = regular.Replace(line, @"^[0-9A-Fa-f]+(.*?)(//.*)?$", "$1");
									// Every other non-hex character after the offset is dropped,
									// so spaces and separators between the byte pairs are ignored.
									patchData = regular.Replace(patchData, @"[^0-9A-Fa-f]", "");
									// Each patched byte needs two digits of old data and two of
									// new, so the cleaned digits must be a non-zero multiple of
									// four.
									if(patchData != null && patchData.Length > 0 && patchData.Length%4 == 0)
									{
										for(int j=0; j<patchData.Length/4; j++)
										{
											address.Add(addr+j);
											oldData.Add(Convert.ToInt32(patchData.Substring(j*2,   2), 16));
											// For "AABBCCDD", the loop runs twice: offset 0x1000
											// checks AA and writes CC, and offset 0x1001 checks BB
											// and writes DD.
											newData.Add(Convert.ToInt32(patchData.Substring(patchData.Length/2 + j*2, 2), 16));
										}
									}
									else
									{
										MessageBox.Show(@"パッチテキストの解析失敗！" + string.Format("\n{0}行目", i), "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Stop);
										return ;
									}
								}
								else
								{
									MessageBox.Show(@"パッチテキストの解析失敗！" + string.Format("\n{0}行目", i), "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Stop);
									return ;
								}
							}
							sr.Close();
						}
						// An entry followed at once by a blank line or end of file gives no patch
						// bytes and is rejected here, before anything is written.
						if(address.Count == 0)
						{
							MessageBox.Show(@"TEXTに書き換えコードが記述されていません。", "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Stop);
							return ;
						}
						else
						{
							//ファイルの指定したアドレスに
							//パッチを当てる
							bool success = false;
							//	バックアップ
							DialogResult result = 
								MessageBox.Show(
								"バックアップを作成しますか？", 
								"質問", 
								MessageBoxButtons.YesNo,
								MessageBoxIcon.Question,
								MessageBoxDefaultButton.Button1);
							if(result == DialogResult.Yes)
							{
								File.Copy(fileName, backupPath, true);
							}
							// ReWrite may return false without writing anything, so the file can
							// stay unchanged even after a backup was made.
							using(FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.ReadWrite))
							{
								Patch patch = new Patch();
								success = patch.ReWrite(fs, address, oldData, newData);
								fs.Close();
							}
							//成功して終了メッセージ
							if(success)
							{
								MessageBox.Show(@"パッチ完了！", "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Information);
							}
							else
							{
								MessageBox.Show(@"パッチ失敗！", "OpenPach", MessageBoxButtons.OK, MessageBoxIcon.Stop);
							}
						}

					}
				}
			}
			catch(Exception ex)
			{
				// This catches anything thrown above, including a missing GameList.txt, a bad
				// offset or an I/O error, and shows the full exception text.
				MessageBox.Show(ex.ToString(), "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}
	}

	/// <summary>
	/// Patch の概要の説明です。
	/// </summary>
	class Patch
	{
		/// <summary>
		/// 旧データを確認し、すべて一致すれば新データを書き込む
		/// </summary>
		/// <param name="fs"></param>
		/// <param name="address"></param>
		/// <param name="oldData"></param>
		/// <param name="newData"></param>
		/// <returns></returns>
		public bool ReWrite(FileStream fs, ArrayList address, ArrayList oldData, ArrayList newData)
		{
			// Uses two passes over the parallel lists: every old byte is checked first, and the
			// writes happen only if none failed, so a mismatch leaves the file untouched.
			bool ret = true;
			for(int i=0; i<address.Count; i++)
			{
				if(!Read1(fs, Convert.ToInt32(address[i]), Convert.ToByte(oldData[i])))
				{
					ret = false;
				}
			}
			if(ret)
			{
				for(int i=0; i<address.Count; i++)
				{
					Write1(fs, Convert.ToInt32(address[i]), Convert.ToByte(newData[i]));
				}
			}
			return ret;
		}

		/// <summary>
		/// 1バイト読み込み、旧データと比較
		/// </summary>
		/// <param name="fs"></param>
		/// <param name="address"></param>
		/// <param name="oldData"></param>
		/// <returns></returns>
		protected bool Read1(FileStream fs, int address, byte oldData)
		{
			bool ret = false;
			fs.Position = address;
			int res = fs.ReadByte();

			// ReadByte returns -1 past the end of the file, so an offset beyond the file length
			// counts as a mismatch.
			if(res != -1 )
			{
				if(oldData==res)
				{
					ret = true;
				}
			}
			return ret;
		}

		/// <summary>
		/// 1バイト書き込み
		/// </summary>
		/// <param name="fs"></param>
		/// <param name="address"></param>
		/// <param name="newData"></param>
		protected void Write1(FileStream fs, int address, byte newData)
		{
			// This is reached only after Read1 succeeded at the same offset, so the write stays
			// inside the current file length.
			fs.Position = address;
			fs.WriteByte(newData);
		}
	}
	/// <summary>
	/// 正規表現ユーティリティクラス
	/// </summary>
	public class StringRegular
	{
		public StringRegular()
		{
		}

		/// <summary>
		/// 正規表現に基づいて検索を行い、一致する部分文字列を指定された置換文字列に置換します
		/// 置換文字は、置換文字に $ を加えて、$1と後方参照出来ます
		/// </summary>
		/// <param name="baseStr">置換先の文字列</param>
		/// <param name="patternStr">正規表現パターン</param>
		/// <param name="replaceStr">置換用文字列</param>
		/// <returns>置換された文字列</returns>
		public string Replace(string baseStr, string patternStr, string replaceStr)
		{
			//引数チェック
			//  対象外
			if(baseStr == null)
			{
				// A null input yields an empty string rather than null.
				return "";
			}
			//  正規表現が無いときは置換しない
			if(patternStr == null)
			{
				return baseStr;
			}

			//  置換先が無いときは、空文字を返す
			if(replaceStr == null)
			{
				// A null replacement clears the whole result instead of deleting only the matches.
				return "";
			}
			try
			{
				return System.Text.RegularExpressions.Regex.Replace(
					baseStr
					, patternStr
					, replaceStr);
			}
			catch(Exception)
			{
				// An invalid pattern yields null, unlike the empty string above, so callers must
				// allow for both.
				return null;
			}
		}

		/// <summary>
		/// 正規表現に基づいて検索を行い、一致する部分文字列を指定された置換文字列に置換します
		/// 置換文字は、置換文字に $ を加えて、$1と後方参照出来ます
		/// 
		/// 配列対応
		/// </summary>
		/// <param name="baseStr">置換先の文字列</param>
		/// <param name="patternStr">正規表現パターン</param>
		/// <param name="replaceStr">置換用文字列</param>
		/// <returns>置換された文字列</returns>
		public string[] Replace(string[] baseStr, string patternStr, string replaceStr)
		{
			// A null array throws here, because only the elements are null-checked, by the
			// single-string overload.
			string[] ret = new string[baseStr.Length];
			for(int i=0; i<baseStr.Length; i++)
			{
				ret[i] = Replace(baseStr[i], patternStr, replaceStr);
			}

			return ret;
		}

		/// <summary>
		/// 正規表現に基づいて検索を行い、一致する部分文字列を指定された置換文字列に置換します
		/// 置換文字は、置換文字に $ を加えて、$1と後方参照出来ます
		/// 正規表現と置換用文字列は先頭の要素のみ使用します
		/// </summary>
		/// <param name="baseStr">置換先の文字列</param>
		/// <param name="patternStr">正規表現パターン</param>
		/// <param name="replaceStr">置換用文字列</param>
		/// <returns>置換された文字列</returns>
		public string[] Replace(string[] baseStr, string[] patternStr, string[] replaceStr)
		{
			// Only the first pattern and first replacement are used; extra elements are ignored,
			// and empty arrays throw.
			return Replace(baseStr, patternStr[0], replaceStr[0]);
		}

		/// <summary>
		/// 特定の正規表現にマッチするかどうか
		/// </summary>
		/// <param name="baseStr">検索文字列</param>
		/// <param name="patternStr">正規表現</param>
		/// <returns>マッチするかどうか</returns>
		public bool Match(string baseStr, string patternStr)
		{
			if(baseStr == null || patternStr == null)
			{
				return false;
			}
			try
			{
				// A failed match returns the shared Match.Empty instance, so this reference
				// comparison is true only when a match was found.
				return System.Text.RegularExpressions.Match.Empty
					!= System.Text.RegularExpressions.Regex.Match(baseStr, patternStr);
			}
			catch(Exception)
			{
				return false;
			}
		}
	}
}

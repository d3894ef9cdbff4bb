/*
 * Drives the program through its real entry point and checks what a user would see. Prepare writes
 * GameList.txt beside the executable in Shift_JIS, plus a fresh temp file holding Content. Run
 * invokes Main while a background thread records and dismisses each message box. The tests then
 * compare the message sequence and the file. StringRegularTests separately pins how StringRegular
 * treats null, invalid and array arguments.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace OpenPatch.Tests
{
	/// <summary>
	/// EMain.Main をユーザーと同じ入口から動かすテスト（GameList.txt とメッセージループを共有するので1クラスにまとめる）
	/// </summary>
	public class MainTests
	{
		// "123456789" の CRC-32 は CBF43926
		const string Content = "123456789";

		/// <summary>
		/// Main を実行し、表示されたメッセージボックスの文言を順に返す。バックアップの質問には answer で答える
		/// </summary>
		static List<string> Run(DialogResult answer, params string[] args)
		{
			List<string> texts = new List<string>();
			bool done = false;
			// Polls every 20 ms and records each form once, only after its handle exists, because
			// BeginInvoke needs a handle and a closing box may still be listed on the next pass.
			Thread clicker = new Thread(() =>
			{
				HashSet<Form> seen = new HashSet<Form>();
				while(!Volatile.Read(ref done))
				{
					foreach(Form form in Application.OpenForms.Cast<Form>().ToArray())
					{
						if(!form.IsHandleCreated || !seen.Add(form))
						{
							continue;
						}
						string text = (string)form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
						lock(texts)
						{
							texts.Add(text);
						}
						// The close is posted to the form's own thread; only the backup question
						// gets the caller's answer, and every other box gets OK.
						form.BeginInvoke((Action)(() => form.DialogResult = text == "バックアップを作成しますか？" ? answer : DialogResult.OK));
					}
					Thread.Sleep(20);
				}
			});
			clicker.Start();
			// Blocks until Main returns; the string array is wrapped so it arrives as Main's
			// single parameter.
			typeof(StringRegular).Assembly.EntryPoint.Invoke(null, new object[] { args });
			// Stop the poller and wait for it, so no box text is added after texts is returned.
			Volatile.Write(ref done, true);
			clicker.Join();
			return texts;
		}

		/// <summary>
		/// 内容 Content のファイルと GameList.txt を用意し、ファイルのパスを返す
		/// </summary>
		static string Prepare(string gameList)
		{
			File.WriteAllText(Path.Combine(Application.StartupPath, "GameList.txt"), gameList, Encoding.GetEncoding("Shift_JIS"));
			string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			string file = Path.Combine(dir, "game.bin");
			File.WriteAllText(file, Content);
			return file;
		}

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void PatchesTheListedFile(bool backup)
		{
			// Bytes at offset 1 (hex 32 33, "23") become 58 59 ("XY") and the byte at offset 8
			// (39, "9") becomes 5A ("Z"), giving 1XY45678Z; the matching entry sits between two
			// other games.
			string file = Prepare("ほかのゲーム 00000000\n0 0000\n\nテストゲーム (cbf43926)\n0001 3233-5859\t// 0018\n8 395A\n\nもうひとつ\n");
			List<string> texts = Run(backup ? DialogResult.Yes : DialogResult.No, file);

			Assert.Equal(new[] { "バックアップを作成しますか？", "パッチ完了！" }, texts);
			Assert.Equal("1XY45678Z", File.ReadAllText(file));
			string bak = Path.Combine(Path.GetDirectoryName(file), "game.BAK");
			Assert.Equal(backup, File.Exists(bak));
			if(backup)
			{
				Assert.Equal(Content, File.ReadAllText(bak));
			}
		}

		[Theory]
		[InlineData(null, "ファイルをドロップしてください。")]
		[InlineData("", "ファイルが見つかりません。")]
		[InlineData("ほかのゲーム 00000000\n0 3141\n", "TEXTにCBF43926が見つかりません。")]
		[InlineData("ほかのゲーム\nテストゲーム CBF43926\nzz\n", "パッチテキストの解析失敗！\n3行目")]
		[InlineData("テストゲーム CBF43926\n0 3141\n1 323\n", "パッチテキストの解析失敗！\n3行目")]
		[InlineData("テストゲーム CBF43926\n\n0 3141\n", "TEXTに書き換えコードが記述されていません。")]
		[InlineData("テストゲーム CBF43926\n0 3141\n1 3942\n", "パッチ失敗！")]
		[InlineData("テストゲーム CBF43926\n0 3141\n9 3142\n", "パッチ失敗！")]
		public void ReportsErrorsAndLeavesTheFile(string gameList, string message)
		{
			string file = Prepare(gameList ?? "");
			// A null list runs with no arguments, an empty list points at a path that does not
			// exist, and every other case uses the real file.
			string[] args = gameList == null ? new string[0] : gameList == "" ? new[] { file + ".none" } : new[] { file };
			List<string> texts = Run(DialogResult.No, args);

			// Only the last box is compared, so earlier boxes do not affect the result.
			Assert.Equal(message, texts.Last());
			Assert.Equal(Content, File.ReadAllText(file));
		}
	}

	public class StringRegularTests
	{
		[Fact]
		public void HandlesNullsInvalidPatternsAndArrays()
		{
			StringRegular regular = new StringRegular();
			Assert.Equal("", regular.Replace((string)null, "a", "b"));
			Assert.Equal("abc", regular.Replace("abc", null, "x"));
			Assert.Equal("", regular.Replace("abc", "b", null));
			Assert.Null(regular.Replace("abc", "(", "x"));
			Assert.Equal("a-c", regular.Replace("abc", "(b)", "-"));
			Assert.Equal(new[] { "ax", "cx" }, regular.Replace(new[] { "ab", "cb" }, "b", "x"));
			// With pattern and replacement arrays, "ab" becomes "ax", so the second pair (a to y)
			// does not take effect.
			Assert.Equal(new[] { "ax" }, regular.Replace(new[] { "ab" }, new[] { "b", "a" }, new[] { "x", "y" }));

			Assert.False(regular.Match(null, "a"));
			Assert.False(regular.Match("abc", null));
			Assert.False(regular.Match("abc", "z"));
			Assert.False(regular.Match("abc", "("));
			// x* matches the empty string, so Match is true even though abc has no x.
			Assert.True(regular.Match("abc", "x*"));
		}
	}
}

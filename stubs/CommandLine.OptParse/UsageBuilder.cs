// Stand-in for the CommandLine.OptParse option-parsing library, which no package registry serves:
// the text builder that apssign's ShowUsage and ShowVersion use, written from those callers.
// Sections come out in the order they were begun: each title on its own line, its paragraphs and
// options indented under it, and a blank line after it.
using System.Collections.Generic;
using System.IO;

namespace CommandLine.OptParse
{
	public class UsageBuilder
	{
		// Each line to write, with its indent; text longer than the width is wrapped under it.
		private readonly List<KeyValuePair<int, string>> _lines = new List<KeyValuePair<int, string>>();

		// Options have no categories here: they always come in the order of their class.
		public bool GroupOptionsByCategory { get; set; }

		public void BeginSection(string title)
		{
			_lines.Add(new KeyValuePair<int, string>(0, title));
		}

		public void AddParagraph(string text)
		{
			_lines.Add(new KeyValuePair<int, string>(2, text));
		}

		public void EndSection()
		{
			_lines.Add(new KeyValuePair<int, string>(0, ""));
		}

		// Each option's names, as "-c, --certificate=VALUE", then its description under them.
		public void AddOptions(IOptionContainer container)
		{
			foreach (OptionDefinition option in container.Options)
			{
				List<string> names = option.ShortNames.ConvertAll(c => "-" + c);
				if (option.LongName != null)
					names.Add("--" + option.LongName);
				string value = option.ValType == OptValType.ValRequired ? "=VALUE" : "";
				_lines.Add(new KeyValuePair<int, string>(2, string.Join(", ", names) + value));
				_lines.Add(new KeyValuePair<int, string>(6, option.Description));
			}
		}

		public void ToText(TextWriter writer, OptStyle style, bool flag)
		{
			ToText(writer, style, flag, 80);
		}

		// Writes every line, none wider than width. Options are always named in Unix style, and the
		// flag changes nothing: no caller says what it would.
		public void ToText(TextWriter writer, OptStyle style, bool flag, int width)
		{
			foreach (KeyValuePair<int, string> line in _lines)
			{
				string pad = new string(' ', line.Key);
				int room = width - line.Key;
				List<string> words = new List<string>(line.Value.Split(' '));
				string text = "";
				for (int k = 0; k < words.Count; k++)
				{
					string word = words[k];
					// A word longer than a whole line, such as a long URL, is cut.
					if (word.Length > room)
					{
						words.Insert(k + 1, word.Substring(room));
						word = word.Substring(0, room);
					}
					if (text.Length > 0 && text.Length + 1 + word.Length > room)
					{
						writer.WriteLine(pad + text);
						text = "";
					}
					text += (text.Length > 0 ? " " : "") + word;
				}
				writer.WriteLine(text.Length > 0 ? pad + text : "");
			}
		}
	}
}

// Stand-in for the CommandLine.OptParse option-parsing library, which no package registry serves:
// the parser that apssign's Main builds over its RunOptions, written from that caller. It reads
// Unix-style arguments (--name VALUE, --name=VALUE, -n VALUE, -nVALUE, collapsed short flags such
// as -h?) and sets the options' properties through reflection, so a setter's exception arrives
// wrapped in TargetInvocationException.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

namespace CommandLine.OptParse
{
	public delegate void WarningEventHandler(Parser sender, OptionWarningEventArgs e);

	public class OptionWarningEventArgs : EventArgs
	{
		public OptionWarningEventArgs(string warningMessage)
		{
			WarningMessage = warningMessage;
		}

		public string WarningMessage { get; private set; }
	}

	// One option: its names, whether it takes a value, its help text and the property it sets.
	public class OptionDefinition
	{
		public List<char> ShortNames;
		public string LongName;
		public OptValType ValType;
		public string Description;
		public PropertyInfo Property;
	}

	public interface IOptionContainer
	{
		// The options in the order their properties stand in the class.
		List<OptionDefinition> Options { get; }
	}

	public static class ParserFactory
	{
		public static Parser BuildParser(object target)
		{
			return new Parser(target);
		}
	}

	public class Parser : IOptionContainer
	{
		private readonly object _target;

		public Parser(object target)
		{
			_target = target;
			Options = new List<OptionDefinition>();
			foreach (PropertyInfo property in target.GetType().GetProperties())
			{
				OptDefAttribute def = property.GetCustomAttribute<OptDefAttribute>();
				if (def == null)
					continue;
				LongOptionNameAttribute longName = property.GetCustomAttribute<LongOptionNameAttribute>();
				DescriptionAttribute description = property.GetCustomAttribute<DescriptionAttribute>();
				Options.Add(new OptionDefinition
				{
					ShortNames = new List<ShortOptionNameAttribute>(property.GetCustomAttributes<ShortOptionNameAttribute>()).ConvertAll(a => a.Name),
					LongName = longName == null ? null : longName.Name,
					ValType = def.ValType,
					Description = description == null ? "" : description.Description,
					Property = property
				});
			}
		}

		public List<OptionDefinition> Options { get; private set; }
		public OptStyle OptStyle { get; set; }
		public DupOptHandleType DupOptHandleType { get; set; }
		public UnixShortOption UnixShortOption { get; set; }
		public UnknownOptHandleType UnknownOptHandleType { get; set; }

		public event WarningEventHandler OptionWarning;

		// Sets the options found in args, a repeated option each time, and returns the arguments
		// that are not options. An unknown option, or a valued one without its value, throws.
		public string[] Parse(string[] args)
		{
			List<string> rest = new List<string>();
			for (int i = 0; i < args.Length; i++)
			{
				string arg = args[i];
				if (arg.StartsWith("--"))
				{
					int eq = arg.IndexOf('=');
					string name = "--" + (eq < 0 ? arg.Substring(2) : arg.Substring(2, eq - 2));
					string value = eq < 0 ? null : arg.Substring(eq + 1);
					OptionDefinition option = Find(name, o => "--" + o.LongName == name);
					if (option.ValType == OptValType.ValRequired)
						i = SetValue(option, name, value, args, i);
					else
					{
						if (value != null && OptionWarning != null)
							OptionWarning(this, new OptionWarningEventArgs("option '" + name + "' takes no value; '" + value + "' is ignored."));
						option.Property.SetValue(_target, true, null);
					}
				}
				else if (arg.StartsWith("-") && arg.Length > 1)
				{
					for (int j = 1; j < arg.Length; j++)
					{
						char c = arg[j];
						OptionDefinition option = Find("-" + c, o => o.ShortNames.Contains(c));
						if (option.ValType == OptValType.ValRequired)
						{
							// The rest of the argument, if any, is the value.
							i = SetValue(option, "-" + c, j + 1 < arg.Length ? arg.Substring(j + 1) : null, args, i);
							break;
						}
						option.Property.SetValue(_target, true, null);
					}
				}
				else
					rest.Add(arg);
			}
			return rest.ToArray();
		}

		private OptionDefinition Find(string name, Predicate<OptionDefinition> match)
		{
			OptionDefinition option = Options.Find(match);
			if (option == null)
				throw new ArgumentException("unknown option '" + name + "'.");
			return option;
		}

		// Sets a valued option to the value given with it or else to the next argument, and
		// returns the index of the last argument used.
		private int SetValue(OptionDefinition option, string name, string value, string[] args, int i)
		{
			if (value == null)
			{
				if (i + 1 >= args.Length)
					throw new ArgumentException("option '" + name + "' requires a value.");
				value = args[++i];
			}
			option.Property.SetValue(_target, value, null);
			return i;
		}
	}
}

// Stand-in for the CommandLine.OptParse option-parsing library, which no package registry serves:
// the attributes and settings that apssign's RunOptions and Main use, written from those callers.
// Each setting has only the value that apssign chooses, and the parser always works that way.
using System;

namespace CommandLine.OptParse
{
	public enum OptValType { ValNone, ValRequired }
	public enum OptStyle { Unix }
	public enum DupOptHandleType { Allow }
	public enum UnixShortOption { CollapseShort }
	public enum UnknownOptHandleType { Error }

	[AttributeUsage(AttributeTargets.Property)]
	public class LongOptionNameAttribute : Attribute
	{
		public readonly string Name;
		public LongOptionNameAttribute(string name)
		{
			Name = name;
		}
	}

	// One property may carry several short names.
	[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
	public class ShortOptionNameAttribute : Attribute
	{
		public readonly char Name;
		public ShortOptionNameAttribute(char name)
		{
			Name = name;
		}
	}

	// Marks a property as an option, and says whether it takes a value.
	[AttributeUsage(AttributeTargets.Property)]
	public class OptDefAttribute : Attribute
	{
		public readonly OptValType ValType;
		public OptDefAttribute(OptValType valType)
		{
			ValType = valType;
		}
	}

	// apssign passes false: its options are named by their name attributes alone, never by the
	// property's own name.
	[AttributeUsage(AttributeTargets.Property)]
	public class UseNameAsLongOptionAttribute : Attribute
	{
		public UseNameAsLongOptionAttribute(bool use)
		{
		}
	}
}

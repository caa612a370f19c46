/// <summary>
/// Runs apssign with redirected streams in a fresh temporary directory for each test and checks
/// exit codes, usage and version text, and the error lines given for missing or malformed options.
/// xUnit builds a new instance per test, so each test gets its own directory, which Dispose deletes
/// with all its contents.
/// </summary>
public class OptionTests : IDisposable
{
	readonly string dir = Directory.CreateTempSubdirectory("apssign").FullName;

	public void Dispose() => Directory.Delete(dir, true);

	[Theory]
	[InlineData("-h")]
	[InlineData("-?")]
	[InlineData("--help")]
	public void HelpShowsUsageWithEveryOption(string flag)
	{
		var (code, output, _) = Apssign.Run(dir, flag);
		Assert.Equal(0, code);
		foreach (var text in new[] { "Usage:", "Example:", "Options:", "-c, --certificate=VALUE", "Path to a certificate file.",
			"-o, --output=VALUE", "Name of output file.", "-i, --input=VALUE", "Path to input file.", "-?,", "-h,", "--help",
			"Show usage information.", "--version", "Show version information." })
			Assert.Contains(text, output);
		// Every line must fit in 80 columns, the width UsageBuilder.ToText wraps to by default.
		Assert.All(output.Split('\n'), line => Assert.True(line.Length <= 80, line));
	}

	[Fact]
	public void VersionShowsCreditsAlsoAfterHelp()
	{
		var (code, output, _) = Apssign.Run(dir, "--version");
		Assert.Equal(0, code);
		Assert.Contains("apssign, version 1.0.0", output);
		Assert.Contains("Credits", output);
		Assert.DoesNotContain("Usage:", output);
		(code, output, _) = Apssign.Run(dir, "--help", "--version");
		Assert.Equal(0, code);
		Assert.Contains("Usage:", output);
		Assert.Contains("apssign, version 1.0.0", output);
	}

	[Fact]
	public void MissingOptionsAreRefusedBeforeThePasswordPrompt()
	{
		// The empty taken.xml makes "-o taken.xml" name a file that already exists, a refusal
		// expected without usage text.
		File.WriteAllText(Path.Combine(dir, "taken.xml"), "");
		AssertRefused("path to certificate file is not specified.", true);
		AssertRefused("output file name is not specified.", true, "-c", "cert.p12");
		AssertRefused("output file already exists.", false, "-c", "cert.p12", "-o", "taken.xml", "-i", "list.xml");
		// A long option joined by '=' and a short one joined to its value are read as well.
		AssertRefused("input file name is not specified.", true, "--certificate=cert.p12", "-onew.xml");
	}

	[Fact]
	public void BadOptionsAreNamed()
	{
		AssertRefused("unknown option '--bogus'.", false, "--bogus");
		AssertRefused("option '-c' requires a value.", false, "-o", "new.xml", "-c");
		// A value on a flag that takes none only warns on standard error, and help still runs.
		var (code, output, error) = Apssign.Run(dir, "--help=yes");
		Assert.Equal(0, code);
		Assert.StartsWith("Warning: option '--help' takes no value", error);
		Assert.Contains("Usage:", output);
	}

	/// <summary>
	/// Each refusal must exit 1, put exactly "Error: " and the message on standard error, show
	/// usage only when asked, and never reach the password prompt.
	/// </summary>
	void AssertRefused(string message, bool usage, params string[] args)
	{
		var (code, output, error) = Apssign.Run(dir, args);
		Assert.Equal(1, code);
		Assert.Equal("Error: " + message, error.Trim());
		Assert.Equal(usage, output.Contains("Usage:"));
		Assert.DoesNotContain("password", output);
	}
}

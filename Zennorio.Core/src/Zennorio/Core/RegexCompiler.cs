using System.Text.RegularExpressions;

namespace Zennorio.Core
{
    public interface IRegexCompiler
    {
        Regex Compile(string pattern, RegexOptions options);
    }

    /// <summary>
    /// Builds the regular expressions of the parsers; the default compiles them to IL, as they are kept for the
    /// whole process.
    /// </summary>
    public class RegexCompiler : IRegexCompiler
    {
        public static IRegexCompiler Default { get; } = new RegexCompiler();

        public Regex Compile(string pattern, RegexOptions options)
        {
            return new Regex(pattern, options | RegexOptions.Compiled);
        }
    }
}

// Stand-in for the JumpList library's automatic-destinations parser: it reads a jump-list file as plain text,
// one recent path per line, the most recent first.
namespace JumpList.Automatic
{
    public class AutomaticDestination
    {
        public AutomaticDestination(string sourceFile)
        {
            Paths = File.ReadAllLines(sourceFile).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        /// <summary>The recent paths, the most recent first.</summary>
        public IReadOnlyList<string> Paths { get; }
    }
}

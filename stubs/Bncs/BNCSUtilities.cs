// Stand-in for the BNCS utilities (outside code, not served here): only the file paths that the
// program asks for. BinaryPath is the folder of the running program.
using System;
using System.IO;

namespace BNCS
{
    public class BNCSFilePaths
    {
        public string BinaryPath { get; set; }
    }

    public static class BNCSUtilities
    {
        public static BNCSFilePaths GetBNCSFilePaths()
        {
            return new BNCSFilePaths
            {
                BinaryPath = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)
            };
        }
    }
}

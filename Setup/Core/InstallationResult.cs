/*
 * Holds a setup outcome code (0 success, 1 failure, 2 aborted) that starts at success. Abort and
 * Fail set the code and return it, and Succeeded is true only for 0.
 */
namespace Setup.Core
{
    public class InstallationResult
    {
        public int Result { get; set; }

        public const int Success = 0;
        public const int Failure = 1;
        public const int Aborted = 2;

        public InstallationResult()
        {
            Result = Success;
        }

        public int Abort()
        {
            Result = Aborted;
            return Result;
        }

        public int Fail()
        {
            Result = Failure;
            return Result;
        }

        public bool Succeeded()
        {
            return Result == Success;
        }
    }
}

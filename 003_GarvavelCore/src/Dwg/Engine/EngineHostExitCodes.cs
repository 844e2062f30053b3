/*
 * Defines the numeric exit codes the engine host returns and maps them to short names. IsRefusal
 * marks the two codes where the host declined the drawing instead of failing. Name gives a
 * lowercase label for logs, and both Failed and any unknown code are named "failed".
 */
namespace Garvavel.Core.Dwg.Engine
{
    public static class EngineHostExitCodes
    {
        public const int Ok = 0;
        public const int Failed = 1;
        public const int Usage = 2;
        public const int InputMissing = 3;
        public const int LoadFailed = 4;
        public const int ReadFailed = 5;
        public const int WriteFailed = 6;
        public const int BadPlan = 7;
        public const int Unsupported = 8;
        public const int SelfCheckFailed = 9;

        public const int NotLicensed = 10;

        public static bool IsRefusal(int code)
        {
            // Only Unsupported (8) and SelfCheckFailed (9) count as refusals; NotLicensed (10) is
            // reported through its own flag.
            return code == Unsupported || code == SelfCheckFailed;
        }

        public static string Name(int code)
        {
            switch (code)
            {
                case Ok: return "ok";
                case Usage: return "usage";
                case InputMissing: return "input_missing";
                case LoadFailed: return "load_failed";
                case ReadFailed: return "read_failed";
                case WriteFailed: return "write_failed";
                case BadPlan: return "bad_plan";
                case Unsupported: return "unsupported";
                case SelfCheckFailed: return "selfcheck_failed";
                case NotLicensed: return "not_licensed";
                default: return "failed";
            }
        }
    }
}

using Zaldalor.Logging;
using Zaldalor.Quartz;

namespace Zaldalor.Dongle
{
    /// <summary>
    /// Licence gate of the managers. Unlicensed, the caller runs as a trial: the action it hands in
    /// (its Disconnect) is called when the trial time ends.
    /// </summary>
    public static class Defender
    {
        /// <summary>Length of a trial run: two hours.</summary>
        public const int TRIAL_MS = 2 * 60 * 60 * 1000;

        private static Logger logger = Logger.GetLogger();

        public static bool IsLicensed(TAction onTrialEnd)
        {
            if (License.Permit()) return true;
            logger.W("***Trial*** no licence, ends in {0} minutes", TRIAL_MS / 60000);
            if (onTrialEnd != null) TimerUtils.Once(TRIAL_MS, onTrialEnd);
            return false;
        }
    }
}

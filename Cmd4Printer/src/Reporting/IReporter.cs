using Cmd4Printer.Jobs;

namespace Cmd4Printer.Reporting
{
    /// <summary>What RunEngine tells the user while a run goes on: console text or quiet.</summary>
    public interface IReporter
    {
        void Banner();
        void RunStart(string printer, int total, bool singleJob, bool dryRun);
        void ItemStart(ItemResult item, int total, bool dryRun);
        void ItemDone(ItemResult item, bool dryRun);
        void SingleJobStart(string name);
        void SingleJobDone(JobRecord job);
        void Progress(int done, int total);
        void Warning(string text);
        void Error(string text);
        void Info(string text);
        void Finish(RunResult result, bool dryRun, double seconds, int jobs, int pages, int sheets);
    }
}

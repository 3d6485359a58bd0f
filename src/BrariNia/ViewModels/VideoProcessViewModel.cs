using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BrariNia.ViewModels
{
    public partial class VideoProcessViewModel : ObservableObject
    {
        private async Task<(double?, double?, double?)> MeasureLoudnessAsync(string ffmpegPath, string inputPath)
        {
            var result = await RunCaptureAsync(ffmpegPath, new[]
            {
                Localization.StringTable.wP(),
                Localization.StringTable.agv(),
                Localization.StringTable.wW(),
                inputPath,
                Localization.StringTable.agW(),
                Localization.StringTable.agw(),
                Localization.StringTable.aHB(),
                Localization.StringTable.aHb(),
                Localization.StringTable.wS(),
                Localization.StringTable.agY(),
                Localization.StringTable.agy()
            });
            if (result.ExitCode != 0)
                return (null, null, null);

            var index = result.Stderr.LastIndexOf(Localization.StringTable.aHC(), StringComparison.OrdinalIgnoreCase);
            var summary = index < 0 ? result.Stderr : result.Stderr[index..];
            return (ParseRegexDouble(Localization.StringTable.aHc(), summary),
                ParseRegexDouble(Localization.StringTable.aHD(), summary),
                ParseRegexDouble(Localization.StringTable.aHd(), summary));
        }

        private async Task<string> ResolveOutputAsync(string source, string target, string mode)
        {
            var context = new PipelineContext();
            context.Owner = this;
            context.FirstArgument = source;
            context.SecondArgument = target;
            var userId = (User ?? throw new InvalidOperationException(Localization.StringTable.QG())).Id;
            context.Token = cancellationSource?.Token ?? CancellationToken.None;
            return await Settlement.A(userId, context.SecondArgument, mode, SelectedAlgorithm.ToString(), new Func<string, Task>(context.RunAsync), context.Token);
        }

        private async Task RunV1PipelineAsync(string ffmpegPath, string inputPath, string outputPath)
        {
            outputPath = BuildOutputFilePath(outputPath);
            var duration = await ProbeDurationAsync(ffmpegPath, inputPath);
            var streamArgs = await ParseListAsync(ffmpegPath, inputPath);

            if (!await ValidateInputAsync(ffmpegPath, inputPath))
            {
                UpdateProgress(0d, Localize(Localization.StringTable.aHE(), Localization.StringTable.aHe()));
                AppendLog(Localize(Localization.StringTable.aHF(), Localization.StringTable.aHf()));
                var copyArgs = new List<string>
                {
                    Localization.StringTable.aHG(),
                    Localization.StringTable.wP(),
                    Localization.StringTable.agv(),
                    Localization.StringTable.wW(),
                    inputPath,
                    Localization.StringTable.agW(),
                    Localization.StringTable.aHg()
                };
                copyArgs.AddRange(streamArgs);
                copyArgs.Add(Localization.StringTable.wX());
                copyArgs.Add(Localization.StringTable.aHH());
                copyArgs.Add(Localization.StringTable.aHh());
                copyArgs.Add(outputPath);
                await RunFfmpegAsync(ffmpegPath, copyArgs.ToArray(), duration, 0d, 100d);
                UpdateProgress(100d, Localize(Localization.StringTable.LazyString490(), Localization.StringTable.LazyString491()));
                return;
            }

            if (duration <= TimeSpan.Zero)
                throw new InvalidOperationException(Localize(Localization.StringTable.aHI(), Localization.StringTable.aHi()));

            AppendLog(Localize(Localization.StringTable.aHJ(), Localization.StringTable.aHj()));
            UpdateProgress(0d, Localize(Localization.StringTable.aHK(), Localization.StringTable.aHk()));
            var args = new[]
            {
                Localization.StringTable.aHG(),
                Localization.StringTable.wP(),
                Localization.StringTable.agv(),
                Localization.StringTable.wW(),
                inputPath,
                Localization.StringTable.agW(),
                Localization.StringTable.aHg(),
                Localization.StringTable.agW(),
                Localization.StringTable.agw(),
                Localization.StringTable.agQ(),
                Localization.StringTable.agS(),
                Localization.StringTable.aHL(),
                Localization.StringTable.aHl(),
                Localization.StringTable.aHM(),
                Localization.StringTable.aHm(),
                Localization.StringTable.wY(),
                Localization.StringTable.agu(),
                Localization.StringTable.wx(),
                streamArgs.Length >= 2 && streamArgs[0] == Localization.StringTable.wx()
                    ? streamArgs[1] + Localization.StringTable.aHn()
                    : Localization.StringTable.aHN(),
                Localization.StringTable.aHO(),
                Localization.StringTable.Ld(),
                Localization.StringTable.agt(),
                Localization.StringTable.aHo(),
                Localization.StringTable.ags(),
                Localization.StringTable.aHP(),
                Localization.StringTable.aHp(),
                Localization.StringTable.aHQ(),
                Localization.StringTable.aHq(),
                Localization.StringTable.aHR(),
                Localization.StringTable.aHr(),
                Localization.StringTable.aHS(),
                Localization.StringTable.aHs(),
                Localization.StringTable.aHT(),
                Localization.StringTable.aHt(),
                48000.ToString(),
                Localization.StringTable.aHU(),
                Localization.StringTable.KW(),
                Localization.StringTable.aHu(),
                Localization.StringTable.aHV(),
                Localization.StringTable.aHv(),
                Localization.StringTable.aHW(),
                Localization.StringTable.aHw(),
                Localization.StringTable.aHX(),
                Localization.StringTable.aHH(),
                Localization.StringTable.aHh(),
                Localization.StringTable.aHx(),
                outputPath
            };
            await RunFfmpegAsync(ffmpegPath, args, duration, 0d, 100d);
            AppendLog(Localize(Localization.StringTable.aHY(), Localization.StringTable.aHy()));
            UpdateProgress(100d, Localize(Localization.StringTable.LazyString490(), Localization.StringTable.LazyString491()));
        }

        private async Task RunV2PipelineAsync(string ffmpegPath, string inputPath, string outputPath)
        {
            outputPath = BuildOutputFilePath(outputPath);
            var duration = await ProbeDurationAsync(ffmpegPath, inputPath);
            var streamArgs = await ParseListAsync(ffmpegPath, inputPath);

            if (!await ValidateInputAsync(ffmpegPath, inputPath))
            {
                UpdateProgress(0d, Localize(Localization.StringTable.aHE(), Localization.StringTable.aHe()));
                AppendLog(Localize(Localization.StringTable.aHF(), Localization.StringTable.aHf()));
                var copyArgs = new List<string>
                {
                    Localization.StringTable.aHG(),
                    Localization.StringTable.wP(),
                    Localization.StringTable.agv(),
                    Localization.StringTable.wW(),
                    inputPath,
                    Localization.StringTable.agW(),
                    Localization.StringTable.aHg()
                };
                copyArgs.AddRange(streamArgs);
                copyArgs.Add(Localization.StringTable.wX());
                copyArgs.Add(Localization.StringTable.aHH());
                copyArgs.Add(Localization.StringTable.aHh());
                copyArgs.Add(outputPath);
                await RunFfmpegAsync(ffmpegPath, copyArgs.ToArray(), duration, 0d, 100d);
                UpdateProgress(100d, Localize(Localization.StringTable.LazyString490(), Localization.StringTable.LazyString491()));
                return;
            }

            if (duration <= TimeSpan.Zero)
                throw new InvalidOperationException(Localize(Localization.StringTable.aHI(), Localization.StringTable.aHi()));

            AppendLog(Localize(Localization.StringTable.aHZ(), Localization.StringTable.aHz()));
            UpdateProgress(0d, Localize(Localization.StringTable.ahA(), Localization.StringTable.aha()));
            var filter = string.Join(Localization.StringTable.XH(), new[]
            {
                Localization.StringTable.ahB(),
                Localization.StringTable.ahb(),
                Localization.StringTable.ahC(),
                Localization.StringTable.ahc(),
                Localization.StringTable.ahD()
            });
            var args = new List<string>
            {
                Localization.StringTable.aHG(),
                Localization.StringTable.wP(),
                Localization.StringTable.agv(),
                Localization.StringTable.wW(),
                inputPath,
                Localization.StringTable.agW(),
                Localization.StringTable.aHg(),
                Localization.StringTable.agW(),
                Localization.StringTable.agw()
            };
            args.AddRange(streamArgs);
            args.Add(Localization.StringTable.agX());
            args.Add(filter);
            args.Add(Localization.StringTable.aHr());
            args.Add(Localization.StringTable.aHS());
            args.Add(Localization.StringTable.aHs());
            args.Add(Localization.StringTable.aHT());
            args.Add(Localization.StringTable.aHt());
            args.Add(88200.ToString());
            args.Add(Localization.StringTable.aHU());
            args.Add(Localization.StringTable.ahd());
            args.Add(Localization.StringTable.aHu());
            args.Add(Localization.StringTable.ahE());
            args.Add(Localization.StringTable.aHw());
            args.Add(Localization.StringTable.aHX());
            args.Add(Localization.StringTable.aHH());
            args.Add(Localization.StringTable.aHh());
            args.Add(Localization.StringTable.aHx());
            args.Add(outputPath);
            await RunFfmpegAsync(ffmpegPath, args.ToArray(), duration, 0d, 100d);

            var verification = await VerifyOutputAsync(ffmpegPath, outputPath);
            AppendLog(Localize(verification.SummaryZh, verification.SummaryUg));
            if (!verification.Passed)
                AppendLog(Localize(Localization.StringTable.ahe(), Localization.StringTable.ahF()));
            AppendLog(Localize(Localization.StringTable.ahf(), Localization.StringTable.ahG()));
            UpdateProgress(100d, Localize(Localization.StringTable.LazyString490(), Localization.StringTable.LazyString491()));
        }
    }
}

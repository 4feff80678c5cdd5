/*
 * Runs the built Watermark program as a child process in a fresh temporary folder and checks its
 * console text and output files. Each test gets its own folder from the field initializer, deleted
 * in Dispose, because xUnit builds a new instance per test. Run writes settings.json into that
 * folder before starting the program. Tests copy pictures from Data beside the test binaries and
 * vary the shipped settings by text replacement.
 */
using OpenCvSharp;
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Watermark.Tests
{
    public class ProgramTests : IDisposable
    {
        static readonly string data = Path.Combine(AppContext.BaseDirectory, "Data");
        /// <summary>
        /// Replacements below match exact text such as "\"isSubcatalog\": 0", so reformatting this
        /// file makes Replace change nothing and tests pass or fail wrongly.
        /// </summary>
        static readonly string shipped = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json"));
        readonly string dir = Directory.CreateTempSubdirectory().FullName;

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// 在临时文件夹中用给定的 settings.json 启动程序，返回控制台输出
        /// </summary>
        string Run(string settings)
        {
            File.WriteAllText(Path.Combine(dir, "settings.json"), settings);
            // Environment.ProcessPath is the dotnet host running the tests, so the program runs on
            // the same runtime.
            var start = new ProcessStartInfo(Environment.ProcessPath, Path.Combine(AppContext.BaseDirectory, "Watermark.dll"))
            {
                WorkingDirectory = dir,
                RedirectStandardInput = true,   //输入被重定向时，结尾的 Console.ReadKey 抛出而退出
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process program = Process.Start(start))
            {
                program.StandardInput.Close();
                // Output is read to the end before WaitForExit, otherwise a full pipe could block
                // both processes.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                return output;
            }
        }

        [Fact]
        public void ReplacesQrCodeInEveryPicture()
        {
            File.Copy(Path.Combine(data, "water.png"), Path.Combine(dir, "water.png"));
            File.Copy(Path.Combine(data, "photo.png"), Path.Combine(dir, "photo.png"));
            new Mat(120, 160, MatType.CV_8UC3, Scalar.White).SaveImage(Path.Combine(dir, "plain.png"));
            File.WriteAllText(Path.Combine(dir, "broken.jpg"), "not a picture");

            string output = Run(shipped);

            Assert.Contains("plain.png 未识别到二维码", output);
            Assert.Contains("broken.jpg 读取异常", output);
            Assert.Contains("全部处理完毕", output);
            // The watermark image and the failed pictures must leave no file in out, so exactly
            // one output is expected.
            Assert.Equal(new[] { Path.Combine(dir, "out", "photo_new.jpg") }, Directory.GetFiles(Path.Combine(dir, "out")));
            using (Mat result = new Mat(Path.Combine(dir, "out", "photo_new.jpg"), ImreadModes.Color))
            {
                // Decoding the saved result proves the code was replaced, not just the file
                // written.
                Assert.Equal("RenroVio watermark", new QRCodeDetector().DetectAndDecode(result, out _));
            }
        }

        [Theory]
        [InlineData(0)]
        [InlineData(1)]
        public void ReadsSubfoldersOnlyWhenAsked(int isSubcatalog)
        {
            File.Copy(Path.Combine(data, "water.png"), Path.Combine(dir, "water.png"));
            Directory.CreateDirectory(Path.Combine(dir, "sub"));
            File.Copy(Path.Combine(data, "photo.png"), Path.Combine(dir, "sub", "photo.png"));

            Run(shipped.Replace("\"isSubcatalog\": 0", "\"isSubcatalog\": " + isSubcatalog));

            Assert.Equal(isSubcatalog == 1, File.Exists(Path.Combine(dir, "out", "photo_new.jpg")));
        }

        [Fact]
        public void ReportsFolderWithoutPictures()
        {
            // The folder is empty apart from settings.json.
            Assert.Contains("当前指定路径下未发现任何图片文件", Run(shipped));
        }

        [Fact]
        public void ReportsSettingsWithoutKeyAsFatal()
        {
            // Dropping the "in" entry must fail before any folder scan.
            string output = Run(shipped.Replace("\"in\": \"\",", ""));

            Assert.Contains("程序遇到致命错误：", output);
            Assert.DoesNotContain("当前指定路径下未发现任何图片文件", output);
        }
    }
}

/*
 * Batch-processes images by reading settings.json and collecting image files from the input
 * folder, optionally including subfolders. Each file is passed to MyCV.waterSave, with no more
 * than ThreadCount files running at once. The results are written as .jpg files to the output
 * folder, failures are reported per file, and the total time is printed. init must run before
 * getFiles and the tasks, because they read the static fields it fills.
 */
using MassTransit.Util;
using Microsoft.Extensions.Configuration;
using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Watermark
{
    class Program
    {

        //-----------------读取参数变量-------------------
        public static string imgIn;
        public static string imgOut;
        public static string waterimg_new;
        /// <summary>
        /// 1 means subfolders are searched too; any other value searches only the top folder.
        /// </summary>
        public static int isSubcatalog;
        /// <summary>
        /// Upper limit on how many images are processed at the same time.
        /// </summary>
        public static int ThreadCount;
        /// <summary>
        /// Text added to each output file name before ".jpg".
        /// </summary>
        public static string suffix;
        static void Main(string[] args)
        {
            try
            {
                Console.WriteLine("正在处理图片,请勿关闭窗口,by 52pojie.cn [toolmaker]");
                var watch = new System.Diagnostics.Stopwatch();
                watch.Start();//开始计时
                init();
                // A file matches when its lower-cased extension appears inside a pattern, e.g.
                // ".png" inside "*.png", so the list is grouped by format.
                string[] suffixs = "*.BMP|*.JPG|*.GIF|*.PNG".Split('|');
                List<string> picList = new List<string>();
                getFiles(imgIn, suffixs, ref picList, isSubcatalog);
                if (picList.Count == 0)
                {
                    Console.WriteLine("当前指定路径下未发现任何图片文件");
                    // Waits for input so the console window stays open.
                    Console.ReadLine();
                    return;
                }
                // The scheduler starts at most ThreadCount of the queued tasks at a time.
                var taskFactory = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(ThreadCount));
                List<Task> tasklist = new List<Task>();
                foreach (var image in picList)
                {
                    var task = taskFactory.StartNew(s =>
                     {
                         string filename = Path.GetFileName(image);
                         // Skips the watermark image when it sits among the inputs. Only file
                         // names are compared, so a same-named file in any folder is skipped.
                         if (filename == Path.GetFileName(waterimg_new))
                         {
                             return;
                         }
                         string filenameNewTail = Path.GetFileNameWithoutExtension(image);
                         // CreateDirectory does nothing if the folder already exists, so several
                         // tasks may call it.
                         if (!Directory.Exists(imgOut))
                         {
                             Directory.CreateDirectory(imgOut);
                         }
                         // For "a.png" with suffix "_new", the output is imgOut/a_new.jpg.
                         int code = MyCV.waterSave(image, waterimg_new, Path.Combine(imgOut, filenameNewTail + suffix + ".jpg"));
                         if (code == 2)
                         {
                             Console.WriteLine(filename + " 读取异常");
                             return;
                         }
                         if (code == 0)
                         {
                             Console.WriteLine(filename + " 未识别到二维码");
                         }

                     }, image);
                    tasklist.Add(task);
                }
                // Waits for every file to finish before the timer stops.
                Task.WaitAll(tasklist.ToArray());
                watch.Stop();
                Console.WriteLine("全部处理完毕,耗时" + (watch.ElapsedMilliseconds / 1000.0) + "秒,按任意键退出");
                Console.ReadKey();
            }
            catch (Exception e)
            {
                Console.WriteLine("程序遇到致命错误：" + e.Message);
                Console.ReadKey();
            }

        }
        /// <summary>
        /// 读取配置文件
        /// </summary>
        public static void init()
        {
            // The settings file is optional, but a missing key leaves Value null. The Length check
            // below then throws, and Main reports the error.
            var GetConfig = new ConfigurationBuilder()
            .SetBasePath(Directory.GetCurrentDirectory())
            .AddJsonFile("settings.json", optional: true, reloadOnChange: true)
            .Build();
            imgIn = GetConfig.GetSection("in").Value;
            if (imgIn.Length == 0)
            {
                imgIn = Environment.CurrentDirectory;
            }
            imgOut = GetConfig.GetSection("out").Value;
            if (imgOut.Length == 0)
            {
                imgOut = Path.Combine(Environment.CurrentDirectory, "out");
            }
            // Resolved against the current directory; a rooted path in the setting is used as it
            // is.
            waterimg_new = Path.Combine(Environment.CurrentDirectory, GetConfig.GetSection("waterimg_new").Value);
            // int.Parse throws on an empty or non-numeric value.
            isSubcatalog = int.Parse(GetConfig.GetSection("isSubcatalog").Value);
            ThreadCount = int.Parse(GetConfig.GetSection("ThreadCount").Value);
            suffix = GetConfig.GetSection("suffix").Value;

        }
        /// <summary>
        /// 读取文件夹中指定后缀的文件
        /// </summary>
        /// <param name="path">路径</param>
        /// <param name="suffix">后缀</param>
        /// <param name="fileList">返回的文件列表</param>
        /// <param name="isSubcatalog">是否读取子目录文件 1为是 0为否</param>
        private static void getFiles(string path, string[] suffix, ref List<string> fileList, int isSubcatalog)
        {
            DirectoryInfo theFolder = new DirectoryInfo(path);
            FileInfo[] theFileInfo = theFolder.GetFiles();
            DirectoryInfo[] dirInfo = theFolder.GetDirectories();
            //遍历文件
            for (int suffixIndex = 0; suffixIndex < suffix.Length; suffixIndex++)
            {
                foreach (FileInfo NextFile in theFileInfo)  //遍历文件
                {
                    // Files without an extension are never added.
                    if (NextFile.Extension.Length > 0 && suffix[suffixIndex].ToLower().IndexOf(NextFile.Extension.ToLower()) >= 0)
                    {
                        fileList.Add(NextFile.FullName);
                    }
                }
            }

            //判断是否存在子目录
            if (isSubcatalog == 1)
            {
                //遍历子目录
                foreach (DirectoryInfo NextFolderInfo in dirInfo)
                {
                    // Recursion always passes 1, so all nested folders are searched.
                    getFiles(NextFolderInfo.FullName, suffix, ref fileList, 1);
                }
            }
        }
    }
}

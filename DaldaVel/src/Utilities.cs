/*
 * Copies a resource embedded in this assembly, named from ResourceNamespace plus the file name, to
 * a file under the working directory and logs the result. Failures are caught and logged, so
 * callers never receive an exception.
 */
using System;
using System.Reflection;
using System.IO;
using FundamentalLib;
using FundamentalLib.Utilities;


namespace DaldaVel
{
    internal class Utilities
    {
        private const string ResourceNamespace = "DaldaVel.AccessoryAssemblies";

        /// <summary>
        /// 从嵌入式资源中复制二进制文件
        /// </summary>
        public static void CopyFileFromEmbeddedResources(string fileName, string relativePath = "")
        {
            try
            {
                // 指定要提取的资源文件名
                string resourceFileName = $"{ResourceNamespace}.{fileName}";

                // 获取嵌入的资源流
                using (Stream resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceFileName))
                {
                    // A missing resource is thrown into the catch below and ends as a logged
                    // failure.
                    if (resourceStream == null)
                        throw new Exception($"Embedded resource {resourceFileName} not found");
                    // 指定输出到当前目录的文件路径
                    string outputPath = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), relativePath, fileName);

                    // FileMode.Create replaces an existing file; the folder for relativePath is
                    // not created here, so it must already exist.
                    using (FileStream fileStream = new FileStream(outputPath, FileMode.Create))
                    {
                        // 将资源流复制到输出文件流
                        resourceStream.CopyTo(fileStream);
                        DLog.Log($"Successfully copied {fileName}");
                    }
                }
            }
            catch (Exception ex)
            {
                DLog.Log($"Failed to copy {fileName}");
                Console.WriteLine(ex.FormatEx());
            }
        }
    }
}

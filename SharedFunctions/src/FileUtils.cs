using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SharedFunctions
{
    public static class FileUtils
    {
        /// <summary>
        /// Deletes the files in directory, or only those whose extension matches exactly including
        /// the dot (".mp4"); a missing directory is a no-op.
        /// </summary>
        public static async Task ClearDirectory(DirectoryInfo directory, string extension = null)
        {
            directory.Refresh();

            if (!directory.Exists)
            {
                return;
            }

            // Files that still fail after one retry 20 ms later stay in place and no error is
            // raised.
            await Task.Run(async () =>
            {
                foreach (var file in directory.EnumerateFiles().Where(p => extension == null || p.Extension == extension))
                {
                    try
                    {
                        file.Delete();
                    }
                    catch
                    {
                        //trying to delete again may help
                        await Task.Delay(20);
                        try
                        {
                            file.Delete();
                        }
                        catch
                        {
                            //if this doesnt work, oh well its ok, it will be deleted eventually
                        }
                    }
                }


                //clear directories too if delete all
                if (extension == null)
                {
                    // Subfolders are removed only when no extension filter is given, so a filtered
                    // clear never touches nested content.
                    foreach (var dir in directory.EnumerateDirectories())
                    {
                        try
                        {
                            dir.Delete(recursive: true);
                        }
                        catch
                        {
                            //if this doesnt work, oh well its ok, it will be deleted at the end
                        }
                    }
                }
            });
        }
    }
}

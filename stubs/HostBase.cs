// Stand-in for the host CAD program's base services: its settings and translated texts, its
// message box and error reporting, and the native types plug-ins hold by pointer. Not the host
// itself: the message box and error reporting only write to the console.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using DentalBaseDotNet;

namespace System.Windows
{
    public enum MessageBoxButton { OK }

    public enum MessageBoxImage { Hand, Exclamation }
}

namespace DentalConfig
{
    /// <summary>
    /// The host's debug settings; all off by default.
    /// </summary>
    public class ApplicationSettingsProvider
    {
        public bool Debug_ScannerRegistrationSaveTemporaryFiles;
        public bool Debug_ScannerCreateModelSaveTemporaryFiles;
        public bool Debug_ScannerWriteLogFile;
    }

    /// <summary>
    /// Texts by key, read from the key=value files (*.translation) that plug-ins ship beside the
    /// host; a text runs to the end of its line, spaces included. A key with no text comes back
    /// as the key itself.
    /// </summary>
    public class TranslationTable
    {
        private readonly Dictionary<string, string> m_texts = new Dictionary<string, string>();

        public TranslationTable(string directory)
        {
            foreach (string file in Directory.GetFiles(directory, "*.translation"))
            {
                foreach (string line in File.ReadAllLines(file))
                {
                    int separator = line.IndexOf('=');
                    if (separator > 0)
                    {
                        m_texts[line.Substring(0, separator).Trim()] = line.Substring(separator + 1);
                    }
                }
            }
        }

        public string this[string key]
        {
            get
            {
                string text;
                return m_texts.TryGetValue(key, out text) ? text : key;
            }
        }

        public string StringFormat(string key, params object[] args)
        {
            return string.Format(this[key], args);
        }
    }

    public static class ConfigBase
    {
        public static readonly ApplicationSettingsProvider ApplicationSettings = new ApplicationSettingsProvider();

        public static readonly TranslationTable Translation = new TranslationTable(AppDomain.CurrentDomain.BaseDirectory);
    }
}

namespace DentalBase
{
    public struct TextureDescriptor
    {
    }

    public struct Images32
    {
    }

    public struct PointClouds
    {
    }

    public struct AsyncOperationWatchDog
    {
    }

    public struct Point3d
    {
        public double X, Y, Z;
    }

    public struct RowCol
    {
        public int Row, Col;
    }

    /// <summary>
    /// Writes caption and text to the console; there is no window, so nothing blocks.
    /// </summary>
    public static class ExoMessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton button, MessageBoxImage icon)
        {
            Console.WriteLine(caption + ": " + text);
        }
    }

    public static class ErrorReporting
    {
        public static void HandleException(Exception exception, bool showDialog)
        {
            Console.Error.WriteLine(exception);
        }
    }

    public static unsafe class NormalEstimation
    {
        /// <summary>
        /// The stand-in has nothing to set up.
        /// </summary>
        public static void EnsureInitialized()
        {
        }

        /// <summary>
        /// Normal of each point from its grid neighbours 'window' columns right and rows down;
        /// (0,0,0) where either is missing. The caller owns the returned block.
        /// </summary>
        public static Point3d* EstimateRangeImageNormals(Point3d* points, RowCol* rowCols, int validPoints, int width, int height, int window, int maxPoints)
        {
            int count = Math.Min(validPoints, maxPoints);
            int[] grid = new int[width * height];
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i] = -1;
            }
            for (int i = 0; i < count; i++)
            {
                grid[rowCols[i].Row * width + rowCols[i].Col] = i;
            }
            Point3d* normals = (Point3d*)Marshal.AllocHGlobal(Math.Max(count, 1) * sizeof(Point3d));
            for (int i = 0; i < count; i++)
            {
                int row = rowCols[i].Row;
                int col = rowCols[i].Col;
                int right = col + window < width ? grid[row * width + col + window] : -1;
                int down = row + window < height ? grid[(row + window) * width + col] : -1;
                Vec3 normal = new Vec3(0.0, 0.0, 0.0);
                if (right >= 0 && down >= 0)
                {
                    Vec3 toRight = new Vec3(points[right].X - points[i].X, points[right].Y - points[i].Y, points[right].Z - points[i].Z);
                    Vec3 toDown = new Vec3(points[down].X - points[i].X, points[down].Y - points[i].Y, points[down].Z - points[i].Z);
                    normal = toRight.Cross(toDown);
                    normal.Normalize();
                }
                normals[i] = new Point3d { X = normal.X, Y = normal.Y, Z = normal.Z };
            }
            return normals;
        }
    }
}

// Stand-in for the scanner device's native interface. There is no device: it records what it was
// last told, reports calibration progress, and reports only the messages a test queues in
// MessagesToReport.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Steinbichler
{
    public struct IMatcher
    {
    }

    public struct IMesh
    {
    }

    public unsafe struct IScanner
    {
        /// <summary>
        /// Messages (type, id, arguments) to report from the next open or calibration; each is
        /// reported once.
        /// </summary>
        public static readonly List<Tuple<int, int, List<string>>> MessagesToReport = new List<Tuple<int, int, List<string>>>();

        public static bool IsOpen;

        /// <summary>
        /// The running live image's type, -1 when it is stopped.
        /// </summary>
        public static int LiveImageType = -1;

        public static bool ScanHolderFixation;

        public static bool IsCalibrated;

        public static IScanner* Open(Action<int, int, List<string>> messageCallback)
        {
            IsOpen = true;
            LiveImageType = -1;
            ReportMessages(messageCallback);
            return (IScanner*)Marshal.AllocHGlobal(sizeof(IScanner));
        }

        public static void Close(IScanner* scanner)
        {
            IsOpen = false;
            Marshal.FreeHGlobal((IntPtr)scanner);
        }

        public void StartLiveImage(int liveImageType, bool scanHolderFixation)
        {
            LiveImageType = liveImageType;
            ScanHolderFixation = scanHolderFixation;
        }

        public void StopLiveImage()
        {
            LiveImageType = -1;
        }

        public void CalibrateAxes(Action<double> progressCallback, Action<int, int, List<string>> messageCallback)
        {
            for (int step = 1; step <= 4; step++)
            {
                progressCallback(step / 4.0);
            }
            IsCalibrated = true;
            ReportMessages(messageCallback);
        }

        private static void ReportMessages(Action<int, int, List<string>> messageCallback)
        {
            lock (MessagesToReport)
            {
                foreach (Tuple<int, int, List<string>> message in MessagesToReport)
                {
                    messageCallback(message.Item1, message.Item2, message.Item3);
                }
                MessagesToReport.Clear();
            }
        }
    }
}

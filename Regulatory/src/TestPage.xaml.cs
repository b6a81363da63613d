/*
 * Shows a test page that once a second reads a memory log from isolated storage and displays
 * recent readings, the lowest and highest readings seen, and a limit. The timer set up in the
 * constructor drives memoryTimer_Tick, which holds the named mutex MEMORY_LOGGING while it reads
 * memlog.txt, so reads are serialized with any other holder of that mutex. Each parsed reading
 * passes through MinMaxMem, which keeps the extremes in fields and text blocks. Three buttons call
 * ServiceAgentManager test launch methods.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Threading;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;

using Microsoft.Phone.Controls;
using Microsoft.Phone.DeviceManufacturers; // for ServiceAgentManager.LaunchOnBootForTest()

namespace Regulatory
{
    public partial class TestPage : PhoneApplicationPage
    {
        /// <summary>
        /// Holds at most ten readings, newest first; the list control shows it directly.
        /// </summary>
        private ObservableCollection<ulong> MemoryCollection;
        /// <summary>
        /// Starts at the largest ulong, so the first reading always becomes the minimum.
        /// </summary>
        private ulong MinMemBytes = ulong.MaxValue;
        /// <summary>
        /// Starts at zero, so any first reading above zero becomes the maximum.
        /// </summary>
        private ulong MaxMemBytes = 0;
        private DispatcherTimer memoryTimer;

        public TestPage()
        {
            InitializeComponent();
            MemoryCollection = new ObservableCollection<ulong>();
            MemoryList.ItemsSource = MemoryCollection; // Bind itemssource to MemoryCollection

            // Ticks once a second on the UI thread, so the handler can set controls directly.
            memoryTimer = new DispatcherTimer();
            memoryTimer.Tick += memoryTimer_Tick;
            memoryTimer.Interval = new System.TimeSpan(0, 0, 1);
            memoryTimer.Start();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            memoryTimer.Start();
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            // Polling stops while the page is not shown and starts again when it is.
            memoryTimer.Stop();
        }

        private void memoryTimer_Tick(object sender, System.EventArgs e)
        {
            // Read global memory log.
            Mutex logFileMutex = new Mutex(false, "MEMORY_LOGGING");
            // Blocks until no other holder of MEMORY_LOGGING has the mutex; the finally block
            // releases and disposes it.
            logFileMutex.WaitOne();

            // Closed in the finally block only if the reader never took ownership of it.
            IsolatedStorageFileStream fileStream = null;
            try
            {
                IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                if (isoStore.FileExists("memlog.txt"))
                {
                    fileStream = new IsolatedStorageFileStream("memlog.txt", FileMode.Open, isoStore);
                    using (StreamReader reader = new StreamReader(fileStream))
                    {
                        fileStream = null; // Reader contains the fileStream now.

                        string line;
                        // Every tick rereads the whole file into the emptied list; min and max see
                        // the old lines again.
                        MemoryCollection.Clear();
                        while ((line = reader.ReadLine()) != null)
                        {
                            // A line must be exactly two numbers separated by one space; for
                            // example, "5242880 94371840" gives reading 5242880 and limit
                            // 94371840. Lines with any other number of parts are skipped.
                            string[] parts = line.Split(' ');
                            if (parts.Count() == 2)
                            {
                                ulong memBytes;
                                if (ulong.TryParse(parts[0], out memBytes))
                                {
                                    MinMaxMem(memBytes);
                                    // With ten items, the oldest item at index 9 is dropped before
                                    // the insert, so the count stays at ten.
                                    if (MemoryCollection.Count > 9) MemoryCollection.RemoveAt(9);
                                    MemoryCollection.Insert(0, memBytes);
                                }
                                ulong memLimit;
                                if (ulong.TryParse(parts[1], out memLimit))
                                {
                                    // The limit shown is the one from the last line whose second
                                    // part parses.
                                    MemLimit.Text = memLimit.ToString();
                                }
                            }
                        }
                    }
                }
            }
            finally
            {
                if (fileStream != null) fileStream.Close();
                logFileMutex.ReleaseMutex();
                logFileMutex.Dispose();
            }
        }

        /// <summary>
        /// Each button hands one test launch to ServiceAgentManager.
        /// </summary>
        private void StartOBAs_Click(object sender, RoutedEventArgs e)
        {
            ServiceAgentManager.LaunchOnBootForTest();
        }

        private void StartOBAs2_Click(object sender, RoutedEventArgs e)
        {
            ServiceAgentManager.LaunchOnRestartAfterUpdateForTest();
        }

        private void StartOBAs3_Click(object sender, RoutedEventArgs e)
        {
            ServiceAgentManager.LaunchOnRestartAfterUnexpectedTerminationForTest();
        }

        /// <summary>
        /// Updates each text block only when its extreme changes.
        /// </summary>
        private void MinMaxMem(ulong mem)
        {
            if (MaxMemBytes < mem)
            {
                MaxMemBytes = mem;
                MaxMem.Text = mem.ToString();
            }
            if (MinMemBytes > mem)
            {
                MinMemBytes = mem;
                MinMem.Text = mem.ToString();
            }
        }
    }
}

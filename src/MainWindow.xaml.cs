/*
 * Handles one request from start to end: a thread-pool task reads a length-prefixed JSON request
 * from standard input, checks the version and the reader, shows the PIN page for the mode, reads
 * the card, and writes a length-prefixed JSON response to standard output before shutting down.
 * The worker thread and the UI thread coordinate through two monitors. ShowPasswordDialog,
 * ShowNoDevicePage and ShowWaitCardPage take lockObject or cardLock on the UI thread, and the
 * worker gets past an empty lock block only after that monitor is released. Every path ends in
 * SendMessage, and messageSent tells Window_Closing whether a response already went out.
 */
using Newtonsoft.Json;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Windows.Devices.Enumeration;
using Windows.Devices.SmartCards;

namespace chwin
{
    /// <summary>
    /// MainWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set from ReadMessage before RespondMessage runs; ExecuteCommand takes the mode from
        /// here, not from a parameter.
        /// </summary>
        public MNCRequest? Request { get; set; }

        /// <summary>
        /// The most recent MessagePage shown; it stays null until ShowMessagePage runs, and
        /// UpdateMessage writes into it.
        /// </summary>
        private MessagePage? statusPage;

        private DeviceInformation? device;
        private SmartCardReader? reader;
        private SmartCard? card;
        /// <summary>
        /// Set once a response is written, so a later Window_Closing does not send a second,
        /// cancellation response.
        /// </summary>
        private bool messageSent = false;
        /// <summary>
        /// Passed as the PIN to the card operations in ExecuteCommand; it is read only after the
        /// worker gets past lockObject.
        /// </summary>
        public string pwd { get; set; } = "";

        /// <summary>
        /// Held by the UI thread while the PIN page or the no-device page is shown; RespondMessage
        /// waits on it.
        /// </summary>
        public object lockObject { get; set; } = new object();
        /// <summary>
        /// Held by the UI thread while the waiting-for-card page is shown; OnCardAdded releases it.
        /// </summary>
        public object cardLock { get; set; } = new object();

        /// <summary>
        /// Major * 100 + Minor, e.g. version 1.5 gives 105, compared against the request's
        /// LatestVersion.
        /// </summary>
        public int VersionValue { get; set; }

        public MainWindow()
        {
            InitializeComponent();
            this.mainFrame.Navigate(new HomePage());
            // Half the work-area height, with the width at a 600:378 ratio, e.g. a height of 520
            // gives a width of about 825.4.
            this.Height = SystemParameters.WorkArea.Height / 2;
            this.Width = this.Height * 600 / 378; //横:縦 = H:W
            var assemblyName = Assembly.GetExecutingAssembly().GetName();
            // A missing version counts as 0.0, so VersionValue is 0 and any positive LatestVersion
            // asks for an update.
            var version = assemblyName.Version ?? new Version(0, 0);
            this.VersionValue = version.Major * 100 + version.Minor;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Runs on the thread pool so the UI thread stays free to show pages and take input
            // while the worker blocks on the monitors and on Dispatcher.Invoke.
            _ = Task.Run(async () =>
            {
                //受け取り
                this.Request = await ReadMessage();
                await this.RespondMessage(this.Request);
            });
        }

        /// <summary>
        /// Always returns true; outcomes reach the caller through SendMessage or the PIN error
        /// page.
        /// </summary>
        public async Task<bool> RespondMessage(MNCRequest request)
        {
            if (request != null && request.Mode != null)
            {
                try
                {
                    // e.g. LatestVersion "106" against 105 sends the update error and stops before
                    // any reader is touched; a non-numeric value makes int.Parse throw, which the
                    // last catch reports as Unknown.
                    if (request.LatestVersion != null && int.Parse(request.LatestVersion) > VersionValue) //最新版のバージョン取得
                    {
                        UIInvoke(() => //アップデートの必要がある
                        {
                            SendMessage(new MNCErrorResponse(MNCErrors.AppNeedUpdated)
                            {
                                Result = "1",
                                ErrMessage = "インストールされているバージョンが古いため更新が必要です。"
                            });
                        });
                        return true;
                    }
                    device = MNCReader.FindDevice();
                    if (device == null) //見つからなかったら
                    {
                        // ShowNoDevicePage enters lockObject on the UI thread, so the empty lock
                        // below blocks until that monitor is released, and only then is the reader
                        // error sent.
                        UIInvoke(() =>
                        {
                            ShowNoDevicePage();
                        });
                        lock (lockObject)
                        {
                        }
                        UIInvoke(() => //接続エラー
                        {
                            SendMessage(new MNCErrorResponse(MNCErrors.ReaderError)
                            {
                                Result = "1",
                                ErrMessage = "デバイスが正しく接続されていません。"
                            });
                        });
                        return true;
                    }
                    // Modes 01, 03 and 04 ask for a 4-digit PIN, and 02 asks for 6 to 16 letters
                    // or digits. An unknown mode shows no page, so lockObject is free and
                    // ExecuteCommand answers with the invalid-request error.
                    switch (request.Mode)
                    {
                        case "01": // ログイン
                            UIInvoke(() =>
                            {
                                ShowPasswordDialog("マイナンバーカードの\n暗証番号（4文字）を入力してください。", "例：0000", @"^\d{4}$");
                            });
                            break;
                        case "02": // 署名
                            UIInvoke(() =>
                            {
                                ShowPasswordDialog("署名用電子証明書の\n暗証番号（英数字6～16文字）を入力してください。", "例：0000AA", @"^[0-9A-Za-z]{6,16}$");
                            });
                            break;
                        case "04": // 国保
                        case "03": // 4情報取得
                            UIInvoke(() =>
                            {
                                ShowPasswordDialog("マイナンバーカードの\n暗証番号（4文字）を入力してください。", "例：0000", @"^\d{4}$");
                            });
                            break;
                        default: break;
                    }
                    // Blocks until the monitor taken in ShowPasswordDialog is released; this
                    // ordering keeps the card from being read before the PIN page is finished.
                    lock (lockObject)
                    {
                    }
                    // Stored so OnCardAdded can detach its handler from this reader.
                    reader = MNCReader.GetReader(device);
                    await ExecuteCommand();

                }
                catch (MNCVerifyException ve) // VerifyException
                {
                    UIInvoke(() =>
                    {
                        this.ShowPinErrorPage(ve.Message, ve.RemainingTries);
                    });
                }
                catch (MNCException mce) //MNCException
                {
                    // Passes on the error code carried by the exception.
                    SendMessage(new MNCErrorResponse(mce.Error)
                    {
                        Result = "1",
                        ErrMessage = mce.Message
                    });
                }
                catch (Exception ex)
                {
                    SendMessage(new MNCErrorResponse(MNCErrors.Unknown)
                    {
                        Result = "1",
                        ErrMessage = ex.Message
                    });
                }
            }
            else
            {
                SendMessage(new MNCErrorResponse(MNCErrors.Unknown)
                {
                    Result = "1",
                    ErrMessage = "リクエストが正しくありません。"
                });
            }
            return true;
        }

        /// <summary>
        /// Monitor.Exit must run on the thread that entered cardLock, which is the UI thread in
        /// ShowWaitCardPage, so the release is dispatched there.
        /// </summary>
        public void OnCardAdded(object sender, CardAddedEventArgs evt)
        {
            if (device != null && reader != null)
            {
                reader.CardAdded -= this.OnCardAdded;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                Monitor.Exit(cardLock);
            });
        }

        public async Task<bool> ExecuteCommand()
        {
            var mnc = new MyNumberCard();
            if (this.device != null)
            {
                // Opens the reader again from the stored device id; the card search below uses
                // this instance.
                SmartCardReader cardReader = await SmartCardReader.FromIdAsync(this.device.Id);
                this.card = MNCReader.FindCard(cardReader); //カードの取得
                // Each pass subscribes to CardAdded, shows the wait page (the UI thread takes
                // cardLock), blocks in the empty lock until OnCardAdded releases it, unsubscribes,
                // and searches again; it repeats while no card is found.
                while (card == null) //見つかるまでループ
                {
                    cardReader.CardAdded += this.OnCardAdded;
                    this.UIInvoke(() =>
                    {
                        ShowWaitCardPage();
                    });
                    lock (cardLock)
                    {
                    }
                    cardReader.CardAdded -= this.OnCardAdded;
                    this.card = MNCReader.FindCard(cardReader); //カードの取得
                }
                MNCResponseBase message;
                // Only the first matching case's operation runs, and its response is sent by the
                // single SendMessage below.
                switch (this.Request?.Mode)
                {
                    case "01": // ログイン
                        this.UIInvoke(() =>
                           {
                               ShowMessagePage("署名しています。。。\n画面が切り替わるまでマイナンバーカードを\n動かさないようにしてください。");
                           });
                        message = await mnc.RequestLogin(Request, card, pwd);
                        break;
                    case "02": // デジタル認証
                        this.UIInvoke(() =>
                        {
                            ShowMessagePage("署名しています。。。\n画面が切り替わるまでマイナンバーカードを\n動かさないようにしてください。");
                        });
                        message = await mnc.RequestDigitalSignature(Request, card, pwd);
                        break;
                    case "04": // 国保
                    case "03": //4情報取得
                        this.UIInvoke(() =>
                        {
                            ShowMessagePage("券面事項を読みとっています。。。\n画面が切り替わるまでマイナンバーカードを\n動かさないようにしてください。");
                        });
                        message = await mnc.ReadBasic4Information(Request, card, pwd);
                        break;
                    default:
                        message = new MNCErrorResponse(MNCErrors.Unknown)
                        {
                            ErrMessage = "リクエストが不正です。"
                        };
                        break;
                }
                SendMessage(message);
            }
            else
            {
                var error = new MNCErrorResponse(MNCErrors.ReaderError)
                {
                    Mode = this.Request?.Mode,
                    Result = "1",
                    ErrMessage = "カードリーダーの不具合です。",
                };
                SendMessage(error);
            }
            return true;
        }

        /// <summary>
        /// Removes every back entry, so the frame's journal keeps none of the earlier pages.
        /// </summary>
        public void ClearHistory()
        {
            if (mainFrame.CanGoBack || mainFrame.CanGoForward)
            {
                var entry = mainFrame.RemoveBackEntry();
                while (entry != null)
                {
                    entry = mainFrame.RemoveBackEntry();
                }
            }
        }

        public void ShowPasswordDialog(string targetName, string placeHolder, string pattern)
        {
            // Taken on the UI thread and still held after return, which keeps the worker blocked
            // at its lock(lockObject).
            Monitor.Enter(lockObject);
            ClearHistory();
            mainFrame.Navigate(new PinPage(targetName, placeHolder, pattern));
        }

        public void ShowMessagePage(string message)
        {
            ClearHistory();
            statusPage = new MessagePage(message);
            mainFrame.Navigate(statusPage);
        }

        public void UpdateMessage(string message)
        {
            // Does nothing until ShowMessagePage has been called.
            if(statusPage!=null)
            {
                statusPage.UpdateMessage(message);
            }
        }

        public void ShowPinErrorPage(string message, int count)
        {
            var page = new PinErrorPage();
            page.SetMessage(message, count);
            ClearHistory();
            this.mainFrame.Navigate(page);
        }

        public void ShowNoDevicePage()
        {
            // Same hold on lockObject as ShowPasswordDialog, so RespondMessage waits while this
            // page is up.
            Monitor.Enter(lockObject);
            var page = new NoDevicePage();
            ClearHistory();
            this.mainFrame.Navigate(page);
        }

        public void ShowWaitCardPage()
        {
            // Holds cardLock on the UI thread until OnCardAdded exits it.
            Monitor.Enter(cardLock);
            var page = new WaitCardPage();
            ClearHistory();
            this.mainFrame.Navigate(page);
        }
        /// 受け取り
        public async Task<MNCRequest> ReadMessage()
        {
            // The frame is a 4-byte length in the machine's byte order followed by that many UTF-8
            // JSON bytes, e.g. 10 00 00 00 announces 16 bytes. An early end of stream or a
            // negative length yields an empty MNCRequest.
            var stdin = Console.OpenStandardInput();
            
            byte[] lengthData = new byte[4];
            int lengthRead = 0;
            // ReadAsync may return fewer bytes than asked, so the prefix is read in a loop.
            while (lengthRead < 4)
            {
                int n = await stdin.ReadAsync(lengthData, lengthRead, 4 - lengthRead);
                if (n <= 0)
                {
                    return new MNCRequest();
                }
                lengthRead += n;
            }
            var length = BitConverter.ToInt32(lengthData, 0);
            if (length < 0)
            {
                return new MNCRequest();
            }

            using var inBuffer = new MemoryStream();
            byte[] chunk = new byte[81920];
            int remaining = length;
            while (remaining > 0)
            {
                // Each read is capped by what remains, so bytes after the announced length are
                // left unread.
                int n = await stdin.ReadAsync(chunk, 0, Math.Min(chunk.Length, remaining));
                if (n <= 0)
                {
                    return new MNCRequest();
                }
                inBuffer.Write(chunk, 0, n);
                remaining -= n;
            }
            // GetBuffer can be longer than the data written, so decoding stops at Length.
            string jsonData = Encoding.UTF8.GetString(inBuffer.GetBuffer(), 0, (int)inBuffer.Length);

            // A null result from deserialization falls back to an empty request.
            return JsonConvert.DeserializeObject<MNCRequest>(jsonData) ?? new MNCRequest();
        }

        /// 送信
        public async void SendMessage(MNCResponseBase message)
        {
            var stdout = Console.OpenStandardOutput();
            string jsonData = JsonConvert.SerializeObject(message);
            byte[] outJson = Encoding.UTF8.GetBytes(jsonData);
            byte[] outBuffer = new byte[outJson.Length + 4];
            // Uses the same framing as ReadMessage: the length of the UTF-8 JSON comes first, then
            // the bytes.
            BitConverter.GetBytes(outJson.Length).CopyTo(outBuffer, 0);
            outJson.CopyTo(outBuffer, 4);

            await stdout.WriteAsync(outBuffer, 0, outBuffer.Length);
            stdout.Flush();
            messageSent = true;

            UIInvoke(() =>
            {
                ShowMessagePage("終了しています。");
            });
            // Leaves a 500 ms pause between showing the closing page and shutting the application
            // down.
            Thread.Sleep(500);
            UIInvoke(() =>
            {
                Application.Current.Shutdown();
            }); //終了
        }

        public void UIInvoke(Action action)
        {
            // Invoke is synchronous: the caller waits until the action has run on the UI thread.
            Application.Current.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Sends a cancellation response, and SendMessage then shuts the application down.
        /// </summary>
        public void cancelButton_Click(object sender, RoutedEventArgs e)
        {
            SendMessage(new MNCErrorResponse(MNCErrors.CanceledByUser)
            {
                Mode = this.Request?.Mode,
                Result = "1",
                ErrMessage = "ユーザーによってキャンセルされました。"
            });
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A close that follows a response skips this; a close before any response reports a
            // cancellation.
            if (!messageSent)
            {
                SendMessage(new MNCErrorResponse(MNCErrors.CanceledByUser)
                {
                    Mode = this.Request?.Mode,
                    Result = "1",
                    ErrMessage = "ユーザーによってキャンセルされました。"
                });
            }
        }
    }
}

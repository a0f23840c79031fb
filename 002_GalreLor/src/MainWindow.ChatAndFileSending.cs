/*
 * Runs the main window's shutdown, chat sidebar, full-screen, screenshot, toast and chat-copy
 * interactions, and sends files to the room. Files chosen in a dialog or dropped on the chat all
 * go through SendFilesAsync, which sends them one at a time. For each file it writes a start
 * packet, then one packet per chunk read from disk, then an end packet carrying the SHA-256 of the
 * bytes sent. Every packet goes through WritePacketLocked, which frames it with a length prefix
 * under streamLock. Cancellation is shared through _fileSendCts, _cancelledOutgoingTransfers and
 * _activeSendTransferId, which the cancel button, OnClosed and ThrowIfFileSendCancelled read or
 * set.
 */
using QuavoVex;
using GalreLor.Core;
using Microsoft.Win32;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using IODir = System.IO.Directory;
using IOFile = System.IO.File;
using IOPath = System.IO.Path;

namespace GalreLor
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Places the cursor marker from the last received position, treated as fractions of the
        /// canvas size. For example, (0.5, 0.25) on an 800 × 600 canvas gives left 399 and top 149,
        /// since the marker is shifted one unit up and to the left. Nothing moves until a position
        /// has been stored.
        /// </summary>
        private void PlaceRemoteCursor()
        {
            if (lastRemoteCursorPercent is not { } cursorPercent)
            {
                return;
            }

            Canvas.SetLeft(remoteCursor, cursorPercent.Item1 * cursorCanvas.Width - 1.0);
            Canvas.SetTop(remoteCursor, cursorPercent.Item2 * cursorCanvas.Height - 1.0);
        }

        /// <summary>
        /// Releases held remote-control input and the local mouse hook first, so no key or button
        /// stays pressed after the window goes away. Pending copy, paste and file work are then
        /// cancelled. BYEBYE is sent before client.Close, while the connection can still carry it.
        /// shutdownPhase is updated after each later stage to record how far the shutdown got.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            ReleaseAllRcInput();
            ReleaseInjectedRemoteInput();
            UninstallLocalMouseHook();
            CancelPendingRemoteCopyRequest();
            CancelRemotePastes();
            _fileSendCts?.Cancel();
            CleanupActiveReceives();

            SendMessage("BYEBYE", MyClientId.ToString(), null, null, null, Guid.Empty, Guid.Empty, null, null, false, false, false);
            StopAudioChannel();
            shutdownPhase = "audio channel stopped";
            DisposeMediaCoordinator();
            isViewing = false;
            receiveServerThread = null;
            client?.Close();
            overlay?.Close();
            overlay = null;

            StopAudioCapture();
            shutdownPhase = "microphone stopped";
            StopAudioPlayback();
            shutdownPhase = "playback stopped";

            base.OnClosed(e);
            shutdownPhase = "window closed";
        }

        /// <summary>
        /// Before collapsing, the current width is saved while isChatExpanded is still true,
        /// because RememberChatSidebarWidth only records it in that state. Expanding restores the
        /// saved width and a 5-unit splitter. The flag is flipped only at the end.
        /// ToggleFullScreen_Click calls this with null arguments, which the method never reads.
        /// </summary>
        private void ToggleChat_Click(object sender, RoutedEventArgs e)
        {
            if (isChatExpanded)
            {
                RememberChatSidebarWidth();
                chatColumn.Width = new GridLength(0.0);
                splitterColumn.Width = new GridLength(0.0);
                txtParticipantsHeader.Visibility = Visibility.Collapsed;
                chatCollapsibleContent.Visibility = Visibility.Collapsed;
                btnToggleChat.Content = "‹";
            }
            else
            {
                chatColumn.Width = new GridLength(chatSidebarWidth);
                splitterColumn.Width = new GridLength(5.0);
                txtParticipantsHeader.Visibility = Visibility.Visible;
                chatCollapsibleContent.Visibility = Visibility.Visible;
                btnToggleChat.Content = "›";
            }

            isChatExpanded = !isChatExpanded;
        }

        /// <summary>
        /// Records the width only while the sidebar is expanded and only when it lies between 200
        /// and 1200. For example, a sidebar dragged down to 150 keeps the previously saved width,
        /// so re-expanding never restores an unusably narrow or wide column.
        /// </summary>
        private void RememberChatSidebarWidth()
        {
            if (!isChatExpanded)
            {
                return;
            }

            double actual = chatColumn.ActualWidth;
            if (actual >= 200.0 && actual <= 1200.0)
            {
                chatSidebarWidth = actual;
            }
        }

        /// <summary>
        /// Entering full screen remembers whether chat was open, collapses it and swaps the full
        /// header for the mini header. Leaving restores chat only if it was open before and is
        /// still collapsed, so chat that the user reopened during full screen is not toggled shut
        /// again.
        /// </summary>
        private void ToggleFullScreen_Click(object sender, RoutedEventArgs e)
        {
            if (!isFullScreenMode)
            {
                chatExpandedBeforeFullScreen = isChatExpanded;

                if (isChatExpanded)
                {
                    ToggleChat_Click(null, null);
                }

                headerBar.Visibility = Visibility.Collapsed;
                miniHeaderBar.Visibility = Visibility.Visible;
            }
            else
            {
                headerBar.Visibility = Visibility.Visible;
                miniHeaderBar.Visibility = Visibility.Collapsed;

                if (chatExpandedBeforeFullScreen && !isChatExpanded)
                {
                    ToggleChat_Click(null, null);
                }
            }

            isFullScreenMode = !isFullScreenMode;
        }

        /// <summary>
        /// Returns "Unknown" when nobody is sharing, and the own display name or "Me" when this
        /// client shares. For a peer it returns the name held in connectedClients, falling back to
        /// "Participant" when the peer is missing or its name is blank.
        /// </summary>
        private string GetSharerDisplayName()
        {
            if (currentSharerId == Guid.Empty)
            {
                return "Unknown";
            }

            if (currentSharerId == MyClientId)
            {
                return string.IsNullOrWhiteSpace(displayName) ? "Me" : displayName;
            }

            return connectedClients.TryGetValue(currentSharerId, out var senderName) && !string.IsNullOrWhiteSpace(senderName)
                ? senderName
                : "Participant";
        }

        private void QrCode_Click(object sender, RoutedEventArgs e)
        {
            // An empty result means the server offers no browser address, so a toast is shown
            // instead of the QR dialog.
            var link = AlreDexProtocol.BuildWebViewerUrl(webViewerUrl, connectedRoomId);
            if (string.IsNullOrEmpty(link))
            {
                ShowToast("This server does not offer a browser address for its rooms.", 2600);
                return;
            }
            new RoomQrCodeWindow(link) { Owner = this }.ShowDialog();
        }

        /// <summary>
        /// Needs a BitmapSource in imgDisplay; otherwise there is nothing to save. The JPEG goes
        /// into a GalreLor subfolder of the screenshots folder, which is created if absent.
        /// </summary>
        private void Screenshot_Click(object sender, RoutedEventArgs e)
        {
            if (BlockedByDemoMode("screenshot", "Saving screenshots of the shared screen is available with a licence."))
            {
                return;
            }

            if (!(imgDisplay.Source is BitmapSource bitmapSource))
            {
                ShowToast("No shared screen to capture.", 2600);
                return;
            }

            try
            {
                string picturesDir = GetScreenshotsFolder();
                string saveDir = IOPath.Combine(picturesDir, "GalreLor");
                IODir.CreateDirectory(saveDir);

                string sharerName = GetSharerDisplayName();
                // The sharer's display name can come from a peer, so the whole name is passed
                // through SanitizeReceivedFileName before it is used as a path. Two shots in the
                // same second get the same name, and FileMode.Create below overwrites the first.
                string fileName = SanitizeReceivedFileName($"{sharerName} {DateTime.Now:yyyyMMdd_HHmmss}.jpg");
                string fullPath = IOPath.Combine(saveDir, fileName);

                JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = 90 };
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

                using (var fileStream = new System.IO.FileStream(fullPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    encoder.Save(fileStream);
                }

                ShowToast("Screenshot saved as " + fileName, 2600);
            }
            catch (Exception ex)
            {
                ShowToast("Failed to save screenshot.", 2600);
                AddLog("Screenshot error: " + ex.Message);
            }
        }

        /// <summary>
        /// Each call cancels the previous toast's token, so an older toast stops waiting and
        /// returns without fading out, and only the newest toast is timed.
        /// </summary>
        private async void ShowToast(string message, int durationMs = 2600)
        {
            toastCts?.Cancel();
            var cts = new System.Threading.CancellationTokenSource();
            toastCts = cts;

            txtToastMessage.Text = message;
            toastNotification.Visibility = Visibility.Visible;

            var fadeIn = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(150));
            toastNotification.BeginAnimation(OpacityProperty, fadeIn);

            try
            {
                await System.Threading.Tasks.Task.Delay(durationMs, cts.Token);
            }
            catch (System.Threading.Tasks.TaskCanceledException)
            {
                return;
            }

            var fadeOut = new DoubleAnimation(1.0, 0.0, TimeSpan.FromMilliseconds(400));
            // This check stops the fade-out of a toast that has since been replaced from
            // collapsing the panel while the newer toast is showing.
            fadeOut.Completed += (s, args) =>
            {
                if (!cts.IsCancellationRequested)
                {
                    toastNotification.Visibility = Visibility.Collapsed;
                }
            };
            toastNotification.BeginAnimation(OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Ctrl+C copies the selected ChatEntry in either the chat list or the log list. It is
        /// marked handled only when an entry was actually copied.
        /// </summary>
        private void ChatOrLogList_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.C && System.Windows.Input.Keyboard.Modifiers.HasFlag(System.Windows.Input.ModifierKeys.Control))
            {
                if (sender is ListBox listBox && listBox.SelectedItem is ChatEntry entry)
                {
                    CopyChatEntryToClipboard(entry);
                    e.Handled = true;
                }
            }
        }

        private void ChatOrLogList_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // ContainerFromElement walks up from the clicked element to its ListBoxItem, so a
            // double-click anywhere inside an entry's template finds that entry.
            if (sender is ListBox listBox && e.OriginalSource is DependencyObject source &&
                ItemsControl.ContainerFromElement(listBox, source) is ListBoxItem item && item.Content is ChatEntry entry)
            {
                CopyChatEntryToClipboard(entry);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Writing to the clipboard can throw, for example when another process holds it open, so a
        /// failure is reported in a dialog instead of propagating.
        /// </summary>
        private static void CopyChatEntryToClipboard(ChatEntry entry)
        {
            try
            {
                System.Windows.Clipboard.SetText(GetChatClipboardText(entry));
                System.Windows.MessageBox.Show(
                    "The status message was copied to the clipboard.",
                    "Status message copied",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "The status message could not be copied:\n" + ex.Message,
                    "Clipboard",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Strips a fixed 9-character prefix, then everything up to the first colon plus the
        /// character after it. For example, "123456789Ann: hi" becomes "Ann: hi" and then "hi".
        /// Text of 9 characters or fewer keeps its prefix, and text without a colon is returned
        /// after the prefix cut only.
        /// </summary>
        private static string GetChatClipboardText(ChatEntry entry)
        {
            string text = entry.CopyText;
            if (text.Length > 9)
            {
                text = text[9..];
            }

            int separatorIndex = text.IndexOf(":");
            if (separatorIndex >= 0)
            {
                text = text[(separatorIndex + 2)..];
            }

            return text;
        }

        /// <summary>
        /// Only hyperlinks bound to a ChatEntry with a file path react. A file that no longer
        /// exists gets a message instead of an attempt to open it.
        /// </summary>
        private void ReceivedFile_Click(object sender, RoutedEventArgs e)
        {
            if (!(sender is Hyperlink link) || !(link.DataContext is ChatEntry entry) ||
                string.IsNullOrWhiteSpace(entry.FilePath))
            {
                return;
            }

            if (!IOFile.Exists(entry.FilePath))
            {
                System.Windows.MessageBox.Show(
                    "The file was moved or deleted:\n" + entry.FilePath,
                    "File not found",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            string fileName = System.IO.Path.GetFileName(entry.FilePath);
            // The confirmation defaults to No, so pressing Enter does not open a received file.
            var confirm = System.Windows.MessageBox.Show(
                this,
                $"Open file \"{fileName}\"?\n\nOnly open files from people you trust.",
                "Open file",
                System.Windows.MessageBoxButton.YesNo,
                System.Windows.MessageBoxImage.Question,
                System.Windows.MessageBoxResult.No);

            if (confirm != System.Windows.MessageBoxResult.Yes)
            {
                e.Handled = true;
                return;
            }

            try
            {
                // The path is handed to explorer.exe in quotes as a plain argument, with
                // UseShellExecute off, so paths containing spaces stay one argument.
                Process.Start(new ProcessStartInfo("explorer.exe", $"\"{entry.FilePath}\"") { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "The file could not be opened:\n" + ex.Message,
                    "Open file",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }

            e.Handled = true;
        }

        /// <summary>
        /// Opens the image in a modal lightbox only when the entry's file still exists on disk.
        /// </summary>
        private void ChatImageThumbnail_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is FrameworkElement element) || !(element.DataContext is ChatEntry entry) ||
                string.IsNullOrWhiteSpace(entry.FilePath) || !IOFile.Exists(entry.FilePath))
            {
                return;
            }

            new ImageLightboxWindow(entry.FilePath) { Owner = this }.ShowDialog();
            e.Handled = true;
        }

        private void btnSend_Click(object sender, RoutedEventArgs e)
        {
            SendChatMessage();
        }

        private async void btnSendFile_Click(object sender, RoutedEventArgs e)
        {
            // Closes the chat menu popup first, so it does not stay open behind the file dialog.
            chatMenuPopup.IsOpen = false;

            if (client == null || !client.Connected)
            {
                return;
            }

            if (BlockedByDemoMode("file-transfer", "Sending and receiving files is available with a licence."))
            {
                return;
            }

            var dlg = new OpenFileDialog
            {
                Title = "Select file(s)",
                Multiselect = true
            };

            if (dlg.ShowDialog() != true)
            {
                return;
            }

            await SendFilesAsync(dlg.FileNames);
        }

        /// <summary>
        /// Shows a copy cursor only when connected, when at least one peer is present, and when the
        /// send button is enabled. The button is disabled while SendFilesAsync runs, so drops are
        /// refused during a send. At least one dropped path must also be an existing file; folders
        /// fail IOFile.Exists.
        /// </summary>
        private void ChatFile_PreviewDragOver(object sender, DragEventArgs e)
        {
            bool acceptable = client?.Connected == true &&
                              connectedClients.Count > 0 &&
                              btnSendFile.IsEnabled &&
                              e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) &&
                              (e.Data.GetData(System.Windows.DataFormats.FileDrop) as string[])?.Any(IOFile.Exists) == true;

            e.Effects = acceptable ? System.Windows.DragDropEffects.Copy : System.Windows.DragDropEffects.None;
            e.Handled = true;
        }

        private async void ChatFile_PreviewDrop(object sender, DragEventArgs e)
        {
            // Marked handled first, so the drop is consumed even when it is rejected. The
            // conditions are checked again because the state may have changed since the last
            // drag-over.
            e.Handled = true;

            if (client?.Connected != true || connectedClients.Count == 0 || !btnSendFile.IsEnabled)
            {
                return;
            }

            if (BlockedByDemoMode("file-transfer", "Sending and receiving files is available with a licence."))
            {
                return;
            }

            if (!e.Data.GetDataPresent(System.Windows.DataFormats.FileDrop) ||
                e.Data.GetData(System.Windows.DataFormats.FileDrop) is not string[] dropped)
            {
                return;
            }

            // Keeps only existing files and removes paths that differ only in letter case.
            string[] files = dropped.Where(IOFile.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

            if (files.Length == 0)
            {
                System.Windows.MessageBox.Show(
                    "Please drop one or more files. Folders cannot be transferred.",
                    "Send file",
                    System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Information);
                return;
            }

            await SendFilesAsync(files);
        }

        /// <summary>
        /// Sends the files strictly one after another under a single CancellationTokenSource,
        /// published as _fileSendCts so the cancel button and OnClosed can stop the batch. The
        /// first cancellation or error ends the whole batch through break, so later files are not
        /// sent.
        /// </summary>
        private async System.Threading.Tasks.Task SendFilesAsync(IEnumerable<string> filePaths)
        {
            if (client == null || !client.Connected)
            {
                return;
            }

            string[] paths = filePaths.Where(IOFile.Exists).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (paths.Length == 0)
            {
                AddLog("[SendFiles] Aborted: none of the given paths exist on disk.");
                return;
            }

            // The button stays disabled for the whole batch, so a second batch cannot start and
            // interleave its packets with this one.
            btnSendFile.IsEnabled = false;
            using var sendCts = new System.Threading.CancellationTokenSource();
            _fileSendCts = sendCts;
            try
            {
                foreach (var path in paths)
                {
                    var fileName = IOPath.GetFileName(path);
                    long transferId = 0;
                    try
                    {
                        long fileSize = new FileInfo(path).Length;
                        // The size limit is checked before any packet is written. transferId is
                        // still 0 at that point, so the error path sends no cancel packet for a
                        // transfer the peer never saw.
                        if (fileSize < 0 || fileSize > MAX_FILE_SIZE)
                        {
                            throw new InvalidDataException(
                                $"Files must not exceed {FormatBytes(MAX_FILE_SIZE)}.");
                        }

                        // Draws a random 64-bit id. Zero means "no transfer" in
                        // _activeSendTransferId and in the transferId checks below, so a zero draw
                        // is replaced by the current tick count.
                        transferId = BinaryPrimitives.ReadInt64LittleEndian(RandomNumberGenerator.GetBytes(8));
                        if (transferId == 0)
                        {
                            transferId = DateTime.UtcNow.Ticks;
                        }

                        // Publishes the active id and clears any stale remote cancellation
                        // recorded under the same id, so a leftover entry cannot abort this new
                        // transfer.
                        Interlocked.Exchange(ref _activeSendTransferId, transferId);
                        _cancelledOutgoingTransfers.TryRemove(transferId, out _);
                        var token = sendCts.Token;
                        // The blocking socket write and lock wait run on the thread pool. The
                        // cancellation check runs first so that nothing is sent once cancellation
                        // has been requested.
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            ThrowIfFileSendCancelled(transferId, token);
                            byte[] startPkt = BuildFileStartPacket(transferId, fileName, fileSize);
                            WritePacketLocked(startPkt);
                        }, token);

                        // Files smaller than PROGRESS_MIN_BYTES are sent without showing the
                        // progress panel.
                        bool showProgress = fileSize >= PROGRESS_MIN_BYTES;
                        if (showProgress)
                        {
                            var sizeText = FormatBytes(fileSize);
                            Dispatcher.Invoke(() =>
                            {
                                txtFileProgress.Text = $"Sending file: {fileName}  ({sizeText})";
                                pbFileTransfer.Value = 0;
                                fileProgressPanel.Visibility = Visibility.Visible;
                            });
                        }

                        long bytesSent = 0;
                        int lastPct = -1;

                        using var fs = new FileStream(
                            path, FileMode.Open, FileAccess.Read, FileShare.Read,
                            FILE_CHUNK_SIZE, useAsync: true);

                        // The hash covers exactly the bytes placed in chunk packets, so the
                        // receiver can compare it with the digest in the end packet.
                        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        var buf = new byte[FILE_CHUNK_SIZE];
                        int read;
                        while ((read = await fs.ReadAsync(buf.AsMemory(0, buf.Length), token)) > 0)
                        {
                            // Cancellation is checked after each read and again inside the write
                            // task, so a cancel that arrives between reading and writing still
                            // stops the chunk.
                            ThrowIfFileSendCancelled(transferId, token);
                            hash.AppendData(buf, 0, read);
                            var chunkPkt = BuildFileChunkPacket(transferId, buf, read);
                            await System.Threading.Tasks.Task.Run(() =>
                            {
                                ThrowIfFileSendCancelled(transferId, token);
                                WritePacketLocked(chunkPkt);
                            }, token);

                            bytesSent += read;
                            if (showProgress)
                            {
                                // Integer percent of bytes sent. For example, 2,500,000 of
                                // 10,000,000 bytes gives 25. The UI is updated only when the
                                // percent changes, so there are at most 101 updates per file.
                                // bytesSent is copied into a local because it keeps growing before
                                // the queued update runs.
                                int pct = (int)(bytesSent * 100 / fileSize);
                                if (pct != lastPct)
                                {
                                    lastPct = pct;
                                    var bytesSentSnapshot = bytesSent;
                                    Dispatcher.BeginInvoke(() =>
                                    {
                                        pbFileTransfer.Value = pct;
                                        txtFileProgress.Text =
                                            $"Sending file: {fileName}  {pct} %  ({FormatBytes(bytesSentSnapshot)} / {FormatBytes(fileSize)})";
                                    });
                                }
                            }
                        }

                        // A final cancellation check stops the end packet if a cancel arrived
                        // after the last chunk. GetHashAndReset yields the 32-byte SHA-256 digest.
                        ThrowIfFileSendCancelled(transferId, token);
                        var endPkt = BuildFileEndPacket(transferId, hash.GetHashAndReset());
                        await System.Threading.Tasks.Task.Run(() => WritePacketLocked(endPkt), token);

                        if (showProgress)
                        {
                            Dispatcher.Invoke(() => fileProgressPanel.Visibility = Visibility.Collapsed);
                        }

                        // Passing the path links the chat entry to the sent file.
                        AddChat(displayName + " (me): " + fileName + " sent.", path);
                    }
                    catch (OperationCanceledException)
                    {
                        // Whether the cancel was local or came from the peer, a best-effort cancel
                        // packet tells the receiver to drop its partial file. The rest of the
                        // batch is then abandoned.
                        if (transferId != 0)
                        {
                            TryWriteFileControlPacket(BuildFileCancelPacket(transferId));
                        }
                        Dispatcher.Invoke(() => fileProgressPanel.Visibility = Visibility.Collapsed);
                        AddChat(displayName + " (me): Transfer of " + fileName + " cancelled.", null);
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other failure, such as a read error or a broken stream, also
                        // notifies the peer when a start packet may have gone out. It then reports
                        // the error and stops the batch.
                        if (transferId != 0)
                        {
                            TryWriteFileControlPacket(BuildFileCancelPacket(transferId));
                        }
                        Dispatcher.Invoke(() => fileProgressPanel.Visibility = Visibility.Collapsed);
                        System.Windows.MessageBox.Show(
                            "Failed to send " + fileName + ": " + ex.Message,
                            "Send file",
                            System.Windows.MessageBoxButton.OK,
                            System.Windows.MessageBoxImage.Error);
                        break;
                    }
                    finally
                    {
                        // Runs for every file on every outcome. It clears the id's cancellation
                        // entry and resets the active id to 0 so that no transfer is shown as
                        // running.
                        if (transferId != 0)
                        {
                            _cancelledOutgoingTransfers.TryRemove(transferId, out _);
                        }
                        Interlocked.Exchange(ref _activeSendTransferId, 0);
                    }
                }
            }
            finally
            {
                // Clears _fileSendCts before sendCts is disposed at the end of the method. The
                // button is re-enabled only if the connection is still open, and only when at
                // least one peer remains.
                _fileSendCts = null;
                if (client != null && client.Connected)
                {
                    btnSendFile.IsEnabled = connectedClients.Count > 0;
                }
            }
        }

        /// <summary>
        /// Cancels the outgoing batch and every incoming transfer at once. The incoming ids are
        /// copied under _fileReceiveLock, so the loop below writes packets and aborts receives
        /// without holding that lock.
        /// </summary>
        private void btnCancelFileTransfer_Click(object sender, RoutedEventArgs e)
        {
            _fileSendCts?.Cancel();

            long[] incoming;
            lock (_fileReceiveLock)
            {
                incoming = _activeReceives.Keys.ToArray();
            }

            foreach (var id in incoming)
            {
                TryWriteFileControlPacket(BuildFileCancelPacket(id));
                AbortFileReceive(id, "cancelled by the user", showToast: true);
            }

            fileProgressPanel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Turns both a local cancel (the token) and a peer's cancel (an entry in
        /// _cancelledOutgoingTransfers) into OperationCanceledException. SendFilesAsync therefore
        /// handles both in its single cancel branch.
        /// </summary>
        private void ThrowIfFileSendCancelled(long transferId, System.Threading.CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (_cancelledOutgoingTransfers.ContainsKey(transferId))
            {
                throw new OperationCanceledException("The remote peer cancelled the file transfer.", token);
            }
        }

        /// <summary>
        /// The start packet also carries this client's display name, along with the id, the file
        /// name and the total size.
        /// </summary>
        private byte[] BuildFileStartPacket(long transferId, string fileName, long totalSize)
            => FileTransferProtocol.CreateStart(transferId, displayName, fileName, totalSize);

        private static byte[] BuildFileChunkPacket(long transferId, byte[] buf, int len)
            => FileTransferProtocol.CreateChunk(transferId, buf.AsSpan(0, len));

        private static byte[] BuildFileEndPacket(long transferId, byte[] sha256)
            => FileTransferProtocol.CreateEnd(transferId, sha256);

        private static byte[] BuildFileCancelPacket(long transferId)
            => FileTransferProtocol.CreateCancel(transferId);

        /// <summary>
        /// Best-effort only. It is used on cancel and error paths where the connection may already
        /// be broken, so a write failure is swallowed rather than hiding the original problem.
        /// </summary>
        private void TryWriteFileControlPacket(byte[] packet)
        {
            try
            {
                if (client?.Connected == true)
                {
                    WritePacketLocked(packet);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Frames each payload as a 4-byte length from BitConverter, in the machine's byte order,
        /// followed by the payload. The lock keeps each prefix directly before its payload when the
        /// UI thread and thread-pool writes send concurrently.
        /// </summary>
        private void WritePacketLocked(byte[] payload)
        {
            byte[] lenBuff = BitConverter.GetBytes(payload.Length);
            lock (streamLock)
            {
                stream!.Write(lenBuff, 0, 4);
                stream.Write(payload, 0, payload.Length);
            }
        }

        /// <summary>
        /// Uses binary units with one decimal place. For example, 1,572,864 bytes gives "1.5 MB"
        /// and 1023 bytes gives "1023 B".
        /// </summary>
        private static string FormatBytes(long bytes) => bytes switch
        {
            >= 1L * 1024 * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F1} GB",
            >= 1L * 1024 * 1024 => $"{bytes / (1024.0 * 1024):F1} MB",
            >= 1L * 1024 => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
    }
}

/*
 * Collects timestamped packet log lines in a file under the persistent data path and uploads them
 * in batches by raising a log event. WritePacketLog appends each line to the main file. After five
 * lines, or when client logging is switched off, RequestSend sends now, queues a delayed flush on
 * the main thread through Loom, or waits because an upload is in flight. OnlineSend folds the main
 * file into a separate send file, trims it to 2 MB, reads it and raises DoLogAPI tagged with a new
 * sequence number. OnUploadFinished takes the result for that sequence, deletes the send file on
 * success, backs off on network errors and reschedules while files remain.
 */
namespace Utility
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using UnityEngine;

    public class WriteLog : Singleton.Singleton<WriteLog>
    {
        /// <summary>
        /// Main file that each packet log line is appended to; MergeIntoSendFile moves its contents
        /// into the send file before each upload.
        /// </summary>
        private static string FILE_NAME = "WriteEditLog.txt";
        private const int PacketLogSendThreshold = 5;
        /// <summary>
        /// Send file for the batch being uploaded; it survives failed uploads so a retry resends
        /// it. ReaderLog, DeleteLog and CheckSendLogExists build the same path by hand.
        /// </summary>
        private const string SEND_FILE_NAME = "WriteEditLog1.txt";
        /// <summary>
        /// Only its count is used, as a trigger; the uploaded text is read from the send file, not
        /// from this list.
        /// </summary>
        private List<string> logLists = new List<string>();
        /// <summary>
        /// Minimum gap between upload starts, and the base of the network backoff.
        /// </summary>
        private const double SendIntervalSeconds = 3.0;
        private const int MaxRejectCount = 5;
        /// <summary>
        /// Cap on the backoff, also used by RequestSend as the age at which an in-flight upload
        /// counts as stuck.
        /// </summary>
        private const double MaxBackoffSeconds = 30.0;
        private const float SendingTimeoutSeconds = 30f;
        private const long MaxPendingBytes = 2 * 1024 * 1024;
        private bool _isSending = false;
        private bool _flushScheduled = false;
        private int _rejectCount = 0;
        private int _networkFailCount = 0;
        /// <summary>
        /// Incremented for each upload; OnUploadFinished and the timeout ignore any other sequence.
        /// </summary>
        private int _sendSeq = 0;
        private DateTime _lastSendTime = DateTime.MinValue;
        /// <summary>
        /// Earliest time the next upload may start; set at each send and only pushed later by
        /// backoff.
        /// </summary>
        private DateTime _nextSendTime = DateTime.MinValue;

        /// <summary>
        /// Gates writing packet lines to file and so every upload; Unity console logging is
        /// independent.
        /// </summary>
        public bool ClientLogEnabled { get; private set; }

        public void CheckLog()
        {
            string path = Application.persistentDataPath + "/" + FILE_NAME;
            FileInfo info = new FileInfo(path);
            if (!info.Exists)
            {
                FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write);
                StreamWriter sw = new StreamWriter(fs);
                sw.Write("");
                sw.Flush();
                sw.Close();
                fs.Close();
            }
        }

        private void Log(string msg)
        {
            Debug.Log(msg);
        }

        /// <summary>
        /// 點編輯器按鈕用的
        /// </summary>
        /// <param name="str"></param>
        public void WriteEditLog(string str)
        {
            // Console output only; nothing is written to file or queued for upload.
            if (!Debug.unityLogger.logEnabled) return;
            // Prefix of version plus hotfix version, then local time to the millisecond.
            string crtDate = "[版本:" + "v" + Singleton.Singleton<StaticData>.Inst.Version+ Singleton.Singleton<StaticData>.Inst.HotFixVersion + "_" + "時間:" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "]";
            str = crtDate + str;
            Log(str);
        }

        /// <summary>
        /// 寫封包 log（走此）。
        /// logEnabled 與 ClientLogEnabled 其一成立即進；若兩者皆關則提早退出。
        /// 若任一成立，即組時戳字串，檔案持久化段以 ClientLogEnabled 守衛。
        /// 累積達門檻筆數時觸發送出。
        /// </summary>
        /// <param name="str"></param>
        public void WritePacketLog(string str)
        {
            bool unityLogEnabled = Debug.unityLogger.logEnabled;
            // Continues if either Unity logging or client logging is on.
            if (!unityLogEnabled && !ClientLogEnabled) return;
            string crtDate = "[版本:" + "v" + Singleton.Singleton<StaticData>.Inst.Version+ Singleton.Singleton<StaticData>.Inst.HotFixVersion + "_" + "時間:" + System.DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff") + "]";
            str = crtDate + str;
            if (unityLogEnabled)
            {
                Log(str);
            }
            if (!ClientLogEnabled) return;
            try
            {
                // Opens in append mode, creating the file if missing; each entry is followed by a
                // blank line.
                using (StreamWriter sw = new StreamWriter(Application.persistentDataPath + "/" + FILE_NAME, true))
                {
                    sw.WriteLine(str);
                    sw.WriteLine("");
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning("[WriteLog] 封包 log 寫檔失敗: " + e.Message);
                // Returning here keeps a line that failed to write from counting toward the send
                // threshold.
                return;
            }
            logLists.Add(str);
            // With a threshold of 5, the fifth written line triggers a request; later lines keep
            // re-requesting until OnlineSend clears the list.
            if (logLists.Count >= PacketLogSendThreshold)
            {
                RequestSend();
            }
        }

        /// <summary>
        /// 遊戲內開關：開啟時不主動送（沿用 5 筆閾值); 關閉時觸發一次送出。
        /// </summary>
        public void SetClientLogEnabled(bool enabled)
        {
            bool wasEnabled = ClientLogEnabled;
            ClientLogEnabled = enabled;
            // Only an on-to-off change sends the remaining lines; turning logging on does not.
            if (wasEnabled && !enabled)
            {
                RequestSend();
            }
        }

        /// <summary>
        /// 所有送出路徑的唯一入口：
        /// 送出中且超過看門狗時限時，先以失敗路徑結束當前這次上傳再繼續；送出中未逾時則退出。
        /// 若退避未到 => 安排 flush。
        /// 否則直接 OnlineSend()。
        /// </summary>
        private void RequestSend()
        {
            // 送出中不打斷；但卡住過久時就地結束並繼續送出
            if (_isSending && (DateTime.UtcNow - _lastSendTime).TotalSeconds >= MaxBackoffSeconds)
            {
                // After 30 seconds in flight the current upload is ended as a network error, which
                // clears _isSending and applies backoff, so the following check usually schedules
                // a flush rather than sending.
                OnUploadFinished(_sendSeq, LogUploadResult.NetworkError);
            }
            if (_isSending) return;
            // For example, with _nextSendTime 2 seconds ahead, a flush is queued for 2 seconds.
            double remaining = (_nextSendTime - DateTime.UtcNow).TotalSeconds;
            if (remaining > 0)
            {
                ScheduleFlush((float)remaining);
                return;
            }
            OnlineSend();
        }

        /// <summary>
        /// 於主執行緒排程一次送出（同時只排一次）
        /// </summary>
        private void ScheduleFlush(float delay)
        {
            // At most one flush is pending at a time; without a Loom instance nothing is scheduled
            // and data waits for the next trigger.
            if (_flushScheduled || Loom.Current == null) return;
            Loom.QueueOnMainThread(state =>
            {
                // Cleared before calling RequestSend so that call can queue another flush.
                _flushScheduled = false;
                RequestSend();
            }, null, delay);
            _flushScheduled = true;
        }

        public void OnlineSend()
        {
            Log("OnlineSend");
            // Public entry that can be called directly, so it defers to RequestSend while an
            // upload runs or backoff has not passed.
            if (_isSending || DateTime.UtcNow < _nextSendTime)
            {
                RequestSend();
                return;
            }
            try
            {
                // Merging first means a batch kept from a failed upload is resent together with
                // the new lines.
                MergeIntoSendFile();
                if (!CheckSendLogExists()) return;
                // 送出檔超過上限時只上送較新的部分（保留最近 2MB）
                TrimSendFile();
                string sendLog = ReaderLog();
                // Pending lines now live in the send file, so the counter starts over.
                logLists = new List<string>();
                // An empty send file is deleted without raising an upload.
                if (string.IsNullOrEmpty(sendLog))
                {
                    DeleteLog();
                    return;
                }
                _isSending = true;
                _lastSendTime = DateTime.UtcNow;
                // Set at start, so even after a success the next upload waits at least 3 seconds.
                _nextSendTime = _lastSendTime.AddSeconds(SendIntervalSeconds);
                int seq = ++_sendSeq;
                // The watchdog captures this sequence so it can only end this upload.
                ScheduleSendingTimeout(seq);
                LogRequestData data = new LogRequestData();
                data.Log = sendLog;
                data.Seq = seq;
                LogEvent.Trigger(LogEventType.DoLogAPI, data);
            }
            catch (Exception e)
            {
                // Clears the flag if preparation throws, so later requests are not blocked.
                _isSending = false;
                Debug.LogWarning("[WriteLog] 封包 log 上傳準備失敗: " + e.Message);
            }
        }

        /// <summary>
        /// 上傳看門狗，網路請求無回呼或永久阻塞時強制收尾
        /// 工作方式：排程於 SendingTimeoutSeconds 後，若仍為送出中則以 NetworkError 收尾，
        /// 全部限於主執行緒進行
        /// </summary>
        private void ScheduleSendingTimeout(int seq)
        {
            if (Loom.Current == null) return;
            Loom.QueueOnMainThread(state =>
            {
                // Checking the sequence keeps a timer from an earlier upload from ending a newer
                // one.
                if (_isSending && seq == _sendSeq)
                {
                    OnUploadFinished(seq, LogUploadResult.NetworkError);
                }
            }, null, SendingTimeoutSeconds);
        }

        /// <summary>
        /// 上傳完成後統一的單一收尾路徑
        /// </summary>
        public void OnUploadFinished(int seq, LogUploadResult result)
        {
            // Accepts only the result for the current in-flight sequence; duplicates after the
            // first are dropped.
            if (!_isSending || seq != _sendSeq) return; // 遲到的舊回呼受 _isSending 把關
            _isSending = false;
            switch (result)
            {
                case LogUploadResult.Success:
                    _rejectCount = 0;
                    _networkFailCount = 0;
                    DeleteLog();
                    break;
                case LogUploadResult.NetworkError: // 逾時／連線錯誤
                    _networkFailCount++;
                    // Failures 1 to 5 give 3, 6, 12, 24 and then 48 capped to 30 seconds.
                    double backoff = Math.Min(
                        SendIntervalSeconds * Math.Pow(2, _networkFailCount - 1), MaxBackoffSeconds);
                    DateTime retryAt = DateTime.UtcNow.AddSeconds(backoff); // 只會拉長
                    if (retryAt > _nextSendTime) _nextSendTime = retryAt;
                    break;
                // Any other result is a rejection: the send file is kept for retry until the fifth
                // rejection in a row without a success, which deletes it.
                default: // 其他結果：視為失敗，保留重送
                    _networkFailCount = 0;
                    _rejectCount++;
                    if (_rejectCount >= MaxRejectCount)
                    {
                        Debug.LogWarning("[WriteLog] 封包 log 連續被後端拒絕 " + _rejectCount + " 次，捨棄待送 log");
                        _rejectCount = 0;
                        DeleteLog();
                    }
                    break;
            }
            // 殘留或新資料 -> 依 _nextSendTime 重新排程送出
            if (CheckLogExists() || CheckSendLogExists())
            {
                double delay = (_nextSendTime - DateTime.UtcNow).TotalSeconds;
                ScheduleFlush((float)Math.Max(delay, 0));
            }
        }

        /// <summary>
        /// 將主檔內容併入送出檔（承接前一批未完成的檔案）
        /// </summary>
        private void MergeIntoSendFile()
        {
            if (!CheckLogExists()) return;
            string logPath = Application.persistentDataPath + "/" + FILE_NAME;
            string sendPath = Application.persistentDataPath + "/" + SEND_FILE_NAME;
            if (!File.Exists(sendPath))
            {
                // Without a send file the main file is renamed, which avoids copying.
                File.Move(logPath, sendPath);
                return;
            }
            // The send file is appended to, and the main file is deleted after its text is copied.
            File.AppendAllText(sendPath, File.ReadAllText(logPath));
            File.Delete(logPath);
        }

        /// <summary>
        /// 送出檔超過 MaxPendingBytes 時捨棄較舊的部分。
        /// </summary>
        private void TrimSendFile()
        {
            string sendPath = Application.persistentDataPath + "/" + SEND_FILE_NAME;
            FileInfo info = new FileInfo(sendPath);
            if (!info.Exists || info.Length <= MaxPendingBytes) return;
            byte[] content = File.ReadAllBytes(sendPath);
            // For a 3 MB file, start is 1 MB from the beginning.
            int start = content.Length - (int)MaxPendingBytes;
            // 第一個換行之後才是從完整行開始
            int newlinePos = Array.IndexOf(content, (byte)'\n', start);
            // Moves past the next newline so the kept part begins on a whole line; with no
            // newline, the cut falls wherever start lies.
            start = newlinePos >= 0 ? newlinePos + 1 : start;
            byte[] trimmed = new byte[content.Length - start];
            Array.Copy(content, start, trimmed, 0, trimmed.Length);
            File.WriteAllBytes(sendPath, trimmed);
            Debug.LogWarning("[WriteLog] 封包 log 待送檔超過 " + MaxPendingBytes + " bytes，捨棄最舊的 " + start + " bytes");
        }

        /// <summary>
        /// 讀取待送出的 log 內容
        /// </summary>
        /// <returns></returns>
        public string ReaderLog()
        {
            // Same path as SEND_FILE_NAME; a missing file yields an empty string.
            var fileName = Application.persistentDataPath + "/" + "WriteEditLog" + 1.ToString() + ".txt";
            string outText;
            FileInfo info = new FileInfo(fileName);
            if (info.Exists)
            {
                FileStream fs = new FileStream(fileName, FileMode.Open);
                StreamReader sr = new StreamReader(fs);
                outText = sr.ReadToEnd();
                fs.Close();
                sr.Close();
            }
            else
            {
                outText = "";
            }
            return outText;
        }
        public void DeleteLog()
        {
            // Removes the send file only; the main file is left for the next merge.
            var fileName = Application.persistentDataPath + "/" + "WriteEditLog" + 1.ToString() + ".txt";
            FileInfo info = new FileInfo(fileName);
            if (info.Exists)
            {
                File.Delete(fileName);
            }
        }
        /// <summary>
        /// 檢查是否已經有 log 檔
        /// </summary>
        /// <returns></returns>
        public bool CheckLogExists()
        {
            var fineName = Application.persistentDataPath + "/WriteEditLog.txt";
            FileInfo info = new FileInfo(fineName);
            return info.Exists;
        }
        public bool CheckSendLogExists()
        {
            var fileName = Application.persistentDataPath + "/" + "WriteEditLog" + 1.ToString() + ".txt";
            FileInfo info = new FileInfo(fileName);
            return info.Exists;
        }
    }
}

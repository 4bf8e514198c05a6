/*
 * Abstract base that owns one serial port and gives subclasses the shared parts of a command
 * exchange: open and close, writing a command with CR appended, draining the receive queue into
 * pIOBuff, and reading line errors. Subclasses build sending, receiving and the escape write on
 * these helpers. Line errors reach _LastError through the port's ErrorReceived event, and GetError
 * reads and clears them.
 */
using System;
using System.Diagnostics;
using System.Threading;
using WingSALD_II.Logger;
using WingSALD_II.LinkDeviceInterface;

namespace WingSALD_II.LinkDeviceComm
{
    /** 機器とシリアルポートで通信するインターフェースの基底 */
    public abstract class LinkDeviceCommIF
    {
        private readonly SerialCommAPI _Serial;
        private int _LastError = 0;

        /** 受信データ */
        protected byte[] pIOBuff = new byte[0];
        /** pIOBuff に読んだデータの大きさ */
        protected int cbDataLen = 0;

        /** 書き込み・読み込みの後に待つミリ秒 */
        public int WaitAfter { get; set; }

        public LinkDeviceCommIF(SerialCommAPI sca)
        {
            _Serial = sca;
            // Each event overwrites the last, so only the latest error type is kept. The event
            // comes on a worker thread, hence the atomic swap in GetError.
            _Serial.ErrorReceived += (sender, e) => _LastError = (int)e.EventType;
        }

        public abstract AllUnitType Type { get; set; }

        public abstract bool SendCommand(string commandStr, int nTimeOut, ResponseMode resMode
            , ManualResetEvent cancelEvent);

        public abstract bool RecvCommandResult(char[] readDataBuffer, int dataLenMax
            , out int readDataLength, char EndChar, int nRecStartTimeOut
            , ResponseMode resMode, ManualResetEvent cancelEvent);

        protected abstract int WriteCommandEscapeCommand(int nTimeOut, ManualResetEvent cancelEvent);

        /**
         * ポートを開く
         * @param portName  ポート名（/dev/ttyUSB0, COM1 など）
         * @param baudRate  ボーレート
         * @return 成功=true 失敗=false
         */
        public bool Open(string portName, int baudRate)
        {
            // Any exception from name, baud rate or opening, such as a missing port, is logged and
            // becomes false.
            try
            {
                _Serial.PortName = portName;
                _Serial.BaudRate = baudRate;
                _Serial.Open();
            }
            catch (Exception e)
            {
                Loggers.ComLogger.ErrorFormat("Open: {0} を開けません: {1}", portName, e.Message);
                return false;
            }
            return true;
        }

        /** ポートを閉じる */
        public void Close()
        {
            _Serial.Close();
        }

        protected bool IsOpen()
        {
            return _Serial.IsOpen;
        }

        /** 残り時間（ミリ秒）。過ぎていれば負 */
        protected int CalcRestTime(int nTimeOut, Stopwatch sw)
        {
            // For example, a 1000 ms budget after 1200 ms elapsed gives -200.
            return nTimeOut - (int)sw.ElapsedMilliseconds;
        }

        /**
         * コマンドに終了文字 CR を付けて書き込む
         * @return 成功=0 タイムアウト・キャンセル=-1
         */
        protected int WriteCommand(string commandStr, int nTimeOut, ManualResetEvent cancelEvent)
        {
            // A zero wait only checks the event, so a pending cancel returns before writing.
            if (cancelEvent.WaitOne(0, false))
            {
                Loggers.ComLogger.Error("WriteCommand: キャンセル要求確認");
                return -1;
            }
            try
            {
                // SerialPort rejects 0 and treats -1 as infinite, so a spent or negative budget is
                // clamped to 1 ms.
                _Serial.WriteTimeout = Math.Max(nTimeOut, 1);
                _Serial.Write(commandStr + "\r");
            }
            catch (TimeoutException)
            {
                Loggers.ComLogger.Error("WriteCommand: タイムアウト");
                return -1;
            }
            return 0;
        }

        protected int GetOutQueueSize()
        {
            return _Serial.BytesToWrite;
        }

        protected int GetInQueueSize()
        {
            return _Serial.BytesToRead;
        }

        /**
         * 受信キューにあるデータをすべて pIOBuff に読む
         * @param nMinSize  読み始める最小のデータ数
         * @param nTimeOut  未使用（待たずに読む）
         * @return 読んだデータの大きさ
         */
        protected int Read_ComW(int nMinSize, int nTimeOut)
        {
            // Reset first so a call that reads nothing reports 0, while pIOBuff keeps its earlier
            // bytes.
            cbDataLen = 0;
            int size = GetInQueueSize();
            // With nMinSize 4 and 3 bytes queued, nothing is read and the bytes stay queued; size
            // > 0 stops nMinSize 0 reading an empty queue.
            if (size >= nMinSize && size > 0)
            {
                pIOBuff = new byte[size];
                cbDataLen = _Serial.Read(pIOBuff, 0, size);
            }
            return cbDataLen;
        }

        /**
         * 前回の呼び出しから後の回線エラーを取り出す
         * @param error  戻り エラー（SerialError の値、無し=0）
         * @return 成功=0 ポートが開いていない=-3
         */
        protected int GetError(ref int error)
        {
            if (!IsOpen())
            {
                return -3;
            }
            // Reads and clears in one step, so an error raised in between is not lost.
            error = Interlocked.Exchange(ref _LastError, 0);
            return 0;
        }
    }
}

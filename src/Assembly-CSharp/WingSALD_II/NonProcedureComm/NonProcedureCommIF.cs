/*
 * Sends text commands and reads terminated replies over the serial link inherited from
 * LinkDeviceCommIF, and reports the outcome to callers as a bool. SendCommand wraps Write, and
 * RecvCommandResult wraps Read. Both return 0 for success, -1 for a timeout, cancel or read error,
 * and -3 when the port is not open. Write and Read follow the same pattern: a Stopwatch starts at
 * entry, CalcRestTime gives the milliseconds left (a negative value means expired), the queue
 * sizes and the cancel event are polled every 50 ms, and the method sleeps WaitAfter before
 * returning success.
 */
using System;
using WingSALD_II.Logger;
using WingSALD_II.LinkDeviceInterface;
using WingSALD_II.LinkDeviceComm;
using System.Diagnostics;
using System.Threading;

namespace WingSALD_II.NonProcedureComm
{
    public class NonProcedureCommIF : LinkDeviceCommIF
    {
        /// <summary>
        /// The numeric values are explicit; UNKNOWN is the value Unit holds until something assigns
        /// it.
        /// </summary>
        public enum UnitType
        {
            UNKNOWN = -1,
            JULABOME = 4,
            BREADER = 5
        }

        private UnitType _Unit = UnitType.UNKNOWN;

        // デフォルトコンストラクタ
        public NonProcedureCommIF()
            : this(new SerialCommAPI())
        {
        }

        // デフォルト以外
        public NonProcedureCommIF(SerialCommAPI sca)
            : base(sca)
        {
        }

        public virtual UnitType Unit
        {
            set { _Unit = value; }
            get { return _Unit; }
        }

        /// <summary>
        /// Auto-implemented override with no extra logic: it returns whatever was last assigned, or
        /// the default AllUnitType value.
        /// </summary>
        public override AllUnitType Type
        {
            get;
            set;
        }

        /**
         * コマンドを送る
         * 
         * @param commandStr 送信するコマンド（終了行の文字は入れない）
         * @return 戻り 成功=true 失敗=false
         */
        public override bool SendCommand( string commandStr, int nTimeOut, ResponseMode resMode
            , System.Threading.ManualResetEvent cancelEvent
            )
        {
            // Any nonzero code from Write becomes false, whether it is -1, -3 or a code passed
            // through from WriteCommand.
            int ret = Write(commandStr, nTimeOut, resMode, cancelEvent);
            return ret == 0;
        }

        /**
         * コマンド送った後の結果を受け取る
         * 受取終了文字判定のみ。
         * 受信データからレスポンス判定して指定ビットの抜き出しは階層側で行う。
         * 
         * @param readDataBuffer  戻り 受取データ
         * @param nRecStartTimeOut  受信開始までのタイムアウト
         * @param EndChar  戻り レスポンス終了文字(CR:0x0D)
         * @return 戻り 成功=true 失敗=false
         */
        public override bool RecvCommandResult(char[] readDataBuffer, int dataLenMax
            , out int readDataLength, char EndChar, int nRecStartTimeOut
            , ResponseMode resMode, ManualResetEvent cancelEvent)
        {
            // readDataLength is set even when this returns false, and holds the characters copied
            // before the failure.
            int ret = Read(readDataBuffer, dataLenMax, out readDataLength, EndChar, nRecStartTimeOut
                , resMode, cancelEvent);
            return ret == 0;
        }

        /**
         * 恒温槽に対して書き込みを行う
         * @param commandStr    コマンド
         * @param nTimeOut      ミリ秒でのタイムアウト時間
         * @param cancelEvent   取消判定用イベント
         * @return 成功かどうか
         */
        private int Write(string commandStr, int nTimeOut, ResponseMode resMode, System.Threading.ManualResetEvent cancelEvent)
        {
            int ret = 0; 

            // A timeout of 0 means an effectively unlimited wait of 86,400,000 ms, which is one
            // day.
            if (nTimeOut == 0)
            {
                nTimeOut = 24 * 60 * 60 * 1000;
            }

            Stopwatch sw = new Stopwatch();
            sw.Start();  

            // A closed port returns -3 before anything is written.
            if (!IsOpen())
            {
                return -3;
            }

            int nRestTime = CalcRestTime(nTimeOut, sw);
            if (nRestTime < 0)
            {
                Loggers.ComLogger.Error("Write: タイムアウト@1");
                return -1; // タイムアウト
            }

            // 処理実行部

            ret = WriteCommand( commandStr, nRestTime, cancelEvent);
            // A nonzero result from WriteCommand is returned unchanged, so callers may see codes
            // other than -1 and -3.
            if (ret != 0)
            {
                return ret;
            }

            // Polls every 50 ms until the output queue drains. The cancel event is checked first,
            // then the remaining budget measured on the same stopwatch.
            while ( GetOutQueueSize() > 0 )
            {
                if (cancelEvent.WaitOne(0, false))
                {
                    Loggers.ComLogger.Error("Write: キャンセル要求確認@1");
                    return -1;
                }
                if (CalcRestTime(nRestTime, sw) < 0)
                {
                    Loggers.ComLogger.Error("Write: Sleep&timeout @1");
                    return -1; // タイムアウト
                }
                System.Threading.Thread.Sleep(50);
            }

            // 書き込みが終わるまで待機
            System.Threading.Thread.Sleep(WaitAfter);
            return 0;
        }

        /**
         * 恒温槽からの返答を読む
         * @param readDataBuffer    結果を格納するバッファ
         * @param dataLenMax        バッファの大きさ
         * @param readDataLength    結果的に読むことのできたデータの大きさ
         * @param EndChar           終了を判断する文字の値
         * @param nRecStartTimeOut  受信の開始（最初の文字）までのタイムアウト
         * @param resMode           実行モード
         * @param cancelEvent       キャンセル用イベント
         */
        private int Read( char[] readDataBuffer, int dataLenMax, out int readDataLength, char EndChar
            , int nRecStartTimeOut , ResponseMode resMode , System.Threading.ManualResetEvent cancelEvent)
        {
            int error = 0;
            int ret = 0;
            readDataLength = 0;

            // オープンしていなければ、エラーを返す
            if (!IsOpen())
            {
                return -3;
            }

            // Overall cap of one day on the receive loop; nRecStartTimeOut only limits the wait
            // before the first character is copied.
            int nTimeOut = 24 * 60 * 60 * 1000;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            int nRestTime = CalcRestTime(nRecStartTimeOut, sw);
            if (nRestTime < 0)
            {
                Loggers.ComLogger.Error("Read: タイムアウト@0");
                return -1; // タイムアウト
            }

            bool isFin = false;

            // 書き込みがあり、
            // timeOutになるまで読む
            do
            {
                // 読み込みはキューありじゃないとだめ
                if (resMode == ResponseMode.CL_MODE_STRICT)
                {
                    // In strict mode each pass blocks until the input queue holds data. In other
                    // modes the loop goes straight to Read_ComW and may spin on empty reads.
                    while (GetInQueueSize() <= 0)
                    {
                        if (cancelEvent.WaitOne(0, false))
                        {
                            Loggers.ComLogger.Error("Read: キャンセル要求確認@1");
                            return -1;
                        }
                        if (CalcRestTime(nRestTime, sw) < 0)
                        {
                            Loggers.ComLogger.Error("Read: Sleep&timeout @1");
                            return -1; // タイムアウト
                        }
                        System.Threading.Thread.Sleep(50);
                    }
                }

                // 次の読み込み時に前回データが残らないように
                // ここで分量以上のすべてのデータを読む必要がある
                ret = Read_ComW(1, 0);
                // A result of zero or less is treated as failure only if GetError fails or reports
                // a nonzero error; otherwise the pass goes on with whatever pIOBuff holds.
                if (ret <= 0)
                {
                    // 読み取りエラーのチェック
                    ret = GetError(ref error);

                    if (ret != 0)
                    {
                        Loggers.ComLogger.Error("Read: Readエラー@1");
                        return -1; // エラー
                    }

                    if (error != 0)
                    {
                        Loggers.ComLogger.ErrorFormat("Read: Readエラー@2: {0}", error);
                        return -1; // エラー
                    }

                    // 何も無し
                }

                int iEndPos = -1;
                // Looks for the first EndChar within the cbDataLen characters of pIOBuff.
                for (int pIOBuffIndex = 0; pIOBuffIndex < cbDataLen; pIOBuffIndex++)
                {
                    if (pIOBuff[pIOBuffIndex] == EndChar)
                    {
                        iEndPos = pIOBuffIndex;
                        isFin = true;
                        break;
                    }
                }

                int i = 0;
                // Copies up to and including the terminator, or the whole chunk if there is none,
                // never past dataLenMax. Example: the chunk "25.0" plus CR with EndChar CR gives
                // iEndPos 4, so 5 characters are copied and isFin is true. Any characters after
                // the terminator are not copied.
                for (; i < (isFin ? iEndPos+1 : cbDataLen) && readDataLength < dataLenMax; i++)

                {
                    readDataBuffer[readDataLength++] = (char)pIOBuff[i];
                }

                // A full buffer also ends the read with success, even when no terminator has
                // arrived.
                if (isFin || readDataLength >= dataLenMax)
                {
                    break;
                }

                // On cancel, this still sleeps WaitAfter before returning -1.
                if (cancelEvent.WaitOne(0, false))
                {
                    Loggers.ComLogger.Error("Read: キャンセル要求確認@3");
                    System.Threading.Thread.Sleep(WaitAfter);
                    return -1;
                }
                else
                {
                    // The start timeout applies only while nothing has been copied. Once data
                    // arrives, only the one-day cap can end the loop.
                    if (readDataLength <= 0 && CalcRestTime(nRecStartTimeOut, sw) < 0)
                    {
                        Loggers.ComLogger.Error("Read: タイムアウト@2");
                        WriteCommandEscapeCommand(0, cancelEvent);
                        return -1; // タイムアウト
                    }
                }
            } while (CalcRestTime(nTimeOut, sw) >= 0); 

            // Reached only when the one-day cap expires with neither a terminator nor a full
            // buffer.
            if (!isFin && readDataLength < dataLenMax)
            {
                Loggers.ComLogger.Error("Read: タイムアウト@1");
                WriteCommandEscapeCommand(0, cancelEvent);
                return -1; // タイムアウト
            }

            // 周期を調整
            System.Threading.Thread.Sleep(WaitAfter);
            return 0;
        }
        /// <summary>
        /// Returns 0 without sending anything, so the timeout paths in Read that call it only log
        /// and return -1.
        /// </summary>
        protected override int WriteCommandEscapeCommand(int nTimeOut, System.Threading.ManualResetEvent cancelEvent)
        {
            return 0;
        }
    }
}

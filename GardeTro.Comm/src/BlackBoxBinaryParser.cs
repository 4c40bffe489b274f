/*
 * Loads a flight-log file into memory, reads its text header of 'H key:value' lines for field
 * layouts and settings, then decodes the binary frames that follow into BlackBoxFrame objects.
 * Main frames ('I' full, 'P' delta) are read field by field: each raw value is decoded by its
 * encoding, then a predictor adds a base taken from a three-slot history ring of earlier frames or
 * from header settings. Slow 'S' and GPS 'G' frames update their own running arrays, and their
 * latest values are copied into each main frame when it is emitted. All readers share one byte
 * buffer and cursor, and ParseBinaryFile resets every piece of state before it starts. When the
 * log has no attitude fields, a gyro and accelerometer filter estimates roll, pitch and yaw for
 * each frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;


namespace GardeTro.Comm
{
    /// <summary>
    /// An instance holds the state of one file at a time. Results stay readable through Frames and
    /// the other read-only lists until the next ParseBinaryFile call replaces them.
    /// </summary>
    public class BlackBoxBinaryParser
    {
        /// <summary>
        /// Receives progress and diagnostic text. It is invoked synchronously during parsing, and
        /// nothing is raised when no handler is attached.
        /// </summary>
        public event Action<string>? Log;

        private void OnLog(string message) => Log?.Invoke(message);

        #region 常量定义 (严格按照官方 flightlog_parser.js)

        // 字段编码类型
        private const int FLIGHT_LOG_FIELD_ENCODING_SIGNED_VB = 0;
        /// <summary>
        /// Encoding ids are matched against the numbers in the header's 'Field X encoding' lists.
        /// Any id that a decoder does not handle falls back to a signed varint read in ParseFrame,
        /// ParseSlowFrame and ParseGPSFrame.
        /// </summary>
        private const int FLIGHT_LOG_FIELD_ENCODING_UNSIGNED_VB = 1;
        private const int FLIGHT_LOG_FIELD_ENCODING_NEG_14BIT = 3;
        private const int FLIGHT_LOG_FIELD_ENCODING_TAG8_8SVB = 6;
        private const int FLIGHT_LOG_FIELD_ENCODING_TAG2_3S32 = 7;
        private const int FLIGHT_LOG_FIELD_ENCODING_TAG8_4S16 = 8;
        private const int FLIGHT_LOG_FIELD_ENCODING_NULL = 9;
        private const int FLIGHT_LOG_FIELD_ENCODING_TAG2_3SVARIABLE = 10;

        // 字段预测类型
        private const int FLIGHT_LOG_FIELD_PREDICTOR_0 = 0;
        /// <summary>
        /// Predictor ids name the base added to a decoded value. ApplyPrediction implements them
        /// for main frames, while S and G frames handle only a few of them inline.
        /// </summary>
        private const int FLIGHT_LOG_FIELD_PREDICTOR_PREVIOUS = 1;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_STRAIGHT_LINE = 2;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_AVERAGE_2 = 3;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_MINTHROTTLE = 4;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_MOTOR_0 = 5;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_INC = 6;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_HOME_COORD = 7;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_1500 = 8;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_VBATREF = 9;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_LAST_MAIN_FRAME_TIME = 10;
        private const int FLIGHT_LOG_FIELD_PREDICTOR_MINMOTOR = 11;

        // 默认字段索引
        private const int DEFAULT_ITERATION_INDEX = 0;
        private const int DEFAULT_TIME_INDEX = 1;
        private int _iterationFieldIndex = DEFAULT_ITERATION_INDEX;
        private int _timeFieldIndex = DEFAULT_TIME_INDEX;

        // 飞控参数
        private int _minThrottle = 1150;
        /// <summary>
        /// Bases for the MINTHROTTLE, MINMOTOR and VBATREF predictors. They hold these defaults
        /// until the header keys minthrottle, maxthrottle, motorOutput or vbatref replace them.
        /// </summary>
        private int _maxThrottle = 1850;
        private int _motorOutputMin = 48;
        private int _motorOutputMax = 2047;
        private int _vbatRef = 4095;

        // 数据版本
        private int _dataVersion = 0;

        // 帧间隔
        private int _frameIntervalI = 32;
        /// <summary>
        /// Values of the 'I interval' and 'P interval' header keys. ShouldHaveFrame uses them to
        /// decide which loop iterations were logged. With the defaults 32 and 1/1, every iteration
        /// counts as logged.
        /// </summary>
        private int _frameIntervalPNum = 1;
        private int _frameIntervalPDenom = 1;

        // 跳帧检测阈值
        private int _sFieldCount = 0;
        private long _lastSTime = 0;
        private int _gFieldCount = 0;
        private long _lastGTime = 0;
        /// <summary>
        /// Used only by CompleteInterframe, which logs a big jump when both time and iteration
        /// exceed these margins over the last accepted main frame. The time margin is in the raw
        /// time unit that CreateFrameFromCurrent divides by 1000.
        /// </summary>
        private const long MAXIMUM_TIME_JUMP_BETWEEN_FRAMES = 10000000; // 10秒
        private const int MAXIMUM_ITERATION_JUMP_BETWEEN_FRAMES = 5000;

        #endregion

        #region 成员变量

        /// <summary>
        /// Holds every header key that does not start with 'Field ', with its trimmed value. When a
        /// key repeats, the last value wins.
        /// </summary>
        public Dictionary<string, string> HeaderMetadata { get; } = new Dictionary<string, string>();
        
        // S帧和G帧字段定义
        private List<string> _sFieldNames = new List<string>();
        private List<int> _sFieldPredictors = new List<int>();
        private List<int> _sFieldEncodings = new List<int>();
        private List<int> _sFieldSigned = new List<int>();
        private Dictionary<string, int> _sFieldIndexMap = new Dictionary<string, int>();
        /// <summary>
        /// Holds the latest decoded S values between S frames. It is reallocated, and so zeroed,
        /// when an S name list is read, and it is copied into every main frame emitted afterwards.
        /// </summary>
        private long[] _sCurrentFrame = Array.Empty<long>();
        
        private List<string> _gFieldNames = new List<string>();
        private List<int> _gFieldPredictors = new List<int>();
        private List<int> _gFieldEncodings = new List<int>();
        private List<int> _gFieldSigned = new List<int>();
        private Dictionary<string, int> _gFieldIndexMap = new Dictionary<string, int>();
        /// <summary>
        /// Holds the latest G values between G frames, in the same way as _sCurrentFrame.
        /// ParseCommonFields reads the GPS properties from it.
        /// </summary>
        private long[] _gCurrentFrame = Array.Empty<long>();
        /// <summary>
        /// The whole file sits in _data. Every reader advances the shared cursor _pos and stops at
        /// _end, setting _eof at that point instead of throwing.
        /// </summary>
        private byte[] _data = Array.Empty<byte>();
        private int _pos;
        private int _end;
        private bool _eof;

        // 字段定义
        private List<string> _iFieldNames = new List<string>();
        private List<int> _iFieldPredictors = new List<int>();
        private List<int> _iFieldEncodings = new List<int>();
        private List<int> _iFieldSigned = new List<int>();
        private Dictionary<string, int> _iFieldIndexMap = new Dictionary<string, int>();
        /// <summary>
        /// Sets the length of each history-ring slot allocated by InitializeHistoryRing.
        /// </summary>
        private int _iFieldCount = 0;

        private List<string> _pFieldNames = new List<string>();
        private List<int> _pFieldPredictors = new List<int>();
        private List<int> _pFieldEncodings = new List<int>();
        private List<int> _pFieldSigned = new List<int>();
        private Dictionary<string, int> _pFieldIndexMap = new Dictionary<string, int>();
        private int _pFieldCount = 0;

        /// <summary>
        /// Set by ParseCommonFields for every frame. When it is false, CreateFrameFromCurrent
        /// estimates the frame's attitude with RunMahonyAttitude.
        /// </summary>
        private bool _hasAttitudeField = false;

        // 3帧历史环
        private long[][] _mainHistoryRing = new long[3][];
        private long[] _mainHistoryCurrent = Array.Empty<long>();
        private long[] _mainHistoryPrevious = Array.Empty<long>();
        private long[] _mainHistoryPrevious2 = Array.Empty<long>();

        // 上一帧的迭代和时间
        private int _lastMainFrameIteration = -1;
        /// <summary>
        /// An iteration of -1 means no main frame has been accepted yet, and both skipped-frame
        /// counters then return 0. _mainStreamIsValid is false after a reset or a detected restart,
        /// until a frame is accepted.
        /// </summary>
        private bool _mainStreamIsValid = false;
        private long _lastMainFrameTime = 0;

        // 跳帧计数
        private int _lastSkippedFrames = 0;

        // 数据访问
        private readonly List<BlackBoxFrame> _frames = new List<BlackBoxFrame>();
        private readonly List<EventMarker> _eventMarkers = new List<EventMarker>();

        #endregion

        /// <summary>
        /// Read-only views over the live lists rather than snapshots. The next ParseBinaryFile
        /// clears and refills the same lists, so a caller holding a view sees the new file.
        /// </summary>
        public IReadOnlyList<int> IFieldPredictors => _iFieldPredictors;
        public IReadOnlyList<int> IFieldEncodings => _iFieldEncodings;
        public IReadOnlyList<int> IFieldSigned => _iFieldSigned;
        public IReadOnlyList<string> SFieldNames => _sFieldNames;
        public IReadOnlyList<string> GFieldNames => _gFieldNames;
        public IReadOnlyList<BlackBoxFrame> Frames => _frames;
        public IReadOnlyList<EventMarker> EventMarkers => _eventMarkers;
        public int FrameCount => _frames.Count;
        public IReadOnlyList<string> IFieldNames => _iFieldNames;
        public IReadOnlyList<string> PFieldNames => _pFieldNames;

        #region 公开方法

        public bool ParseBinaryFile(string filePath)
        {
            try
            {
                OnLog($"[Official Parser] 开始解析: {Path.GetFileName(filePath)}");

                _data = File.ReadAllBytes(filePath);
                // The cursor must be reset before ParseHeader, which starts reading at position 0.
                _pos = 0;
                _end = _data.Length;
                _eof = false;

                // Runs after loading but before the header, so field lists, frames and filter
                // state from a previous file are cleared before the new header fills them.
                ResetAllState();
                ParseHeader();

                if (_iFieldNames.Count == 0)
                {
                    OnLog($"[Official Parser] 错误: 未找到 I 帧字段定义");
                    return false;
                }

                OnLog($"[Official Parser] I帧字段数: {_iFieldNames.Count}");
                OnLog($"[Official Parser] P帧字段数: {_pFieldNames.Count}");
                OnLog($"[Official Parser] Data Version: {_dataVersion}");
                OnLog($"[Official Parser] Frame Interval I: {_frameIntervalI}");
                OnLog($"[Official Parser] Frame Interval P: {_frameIntervalPNum}/{_frameIntervalPDenom}");

                // 初始化历史环
                InitializeHistoryRing();

                ParseLogData();

                OnLog($"[Official Parser] 解析完成: {_frames.Count} 帧");
                if (_frames.Count > 0)
                {
                    BlackBoxFrame first = _frames[0];
                    BlackBoxFrame last = _frames[_frames.Count - 1];
                    OnLog($"[Official Parser] 首帧: time={first.Time}ms, iteration={first.Iteration}");
                    OnLog($"[Official Parser] 末帧: time={last.Time}ms, iteration={last.Iteration}");
                    OnLog($"[Official Parser] 有效时长: {(last.Time - first.Time) / 1000.0:F1}s");

                    // Counts neighbouring frames whose millisecond Time goes backwards or jumps by
                    // more than 1000. For example, 5000 followed by 6200 counts once. The count is
                    // only logged.
                    int anomalies = 0;
                    for (int i = 1; i < _frames.Count; i++)
                    {
                        long dt = _frames[i].Time - _frames[i - 1].Time;
                        if (dt > 1000 || dt < 0) anomalies++;
                    }
                    OnLog($"[Official Parser] 大时间跳跃/倒退次数: {anomalies}");
                }
                // A file whose header parses but which yields no frames is reported as a failure.
                return _frames.Count > 0;
            }
            catch (Exception ex)
            {
                OnLog($"[Official Parser] 解析异常: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Binary search for the first frame whose RawTime is not below timeUs, assuming the frames
        /// are sorted by RawTime. For RawTimes 100, 200, 300 and timeUs 150, it narrows to index 1.
        /// A time past the last frame returns the last index, and an empty list returns 0, which
        /// GetFrame then rejects.
        /// </summary>
        public int GetFrameIndexByTime(long timeUs)
        {
            int left = 0;
            int right = _frames.Count - 1;
            while (left < right)
            {
                int mid = (left + right) / 2;
                if (_frames[mid].RawTime < timeUs)
                    left = mid + 1;
                else
                    right = mid;
            }
            return left;
        }

        /// <summary>
        /// Returns null instead of throwing for an index outside the list.
        /// </summary>
        public BlackBoxFrame? GetFrame(int index)
        {
            return (index >= 0 && index < _frames.Count) ? _frames[index] : null;
        }

        #endregion

        #region 状态管理

        /// <summary>
        /// Clears every per-file list, map and count, the frames, and the data version and interval
        /// settings, then returns the filter to identity. It must run before the header is read,
        /// because the header fills these collections again.
        /// </summary>
        private void ResetAllState()
        {
            ResetDataState();
            _iFieldNames.Clear();
            _iFieldPredictors.Clear();
            _iFieldEncodings.Clear();
            _iFieldSigned.Clear();
            _iFieldIndexMap.Clear();
            _iFieldCount = 0;

            _pFieldNames.Clear();
            _pFieldPredictors.Clear();
            _pFieldEncodings.Clear();
            _pFieldSigned.Clear();
            _pFieldIndexMap.Clear();
            _pFieldCount = 0;

            _sFieldNames.Clear();
            _sFieldPredictors.Clear();
            _sFieldEncodings.Clear();
            _sFieldSigned.Clear();
            _sFieldIndexMap.Clear();
            _sFieldCount = 0;

            _gFieldNames.Clear();
            _gFieldPredictors.Clear();
            _gFieldEncodings.Clear();
            _gFieldSigned.Clear();
            _gFieldIndexMap.Clear();
            _gFieldCount = 0;

            _frames.Clear();
            _eventMarkers.Clear();
            _dataVersion = 0;
            _frameIntervalI = 32;
            _frameIntervalPNum = 1;
            _frameIntervalPDenom = 1;
            ResetMahonyState();
        }

        /// <summary>
        /// Puts main-stream tracking back into the no-frame-yet state: no skipped frames, iteration
        /// -1, time -1, and history pointers dropped through InvalidateMainStream.
        /// </summary>
        private void ResetDataState()
        {
            _lastSkippedFrames = 0;
            _lastMainFrameIteration = -1;
            _lastMainFrameTime = -1;
            InvalidateMainStream();
        }

        /// <summary>
        /// Drops both previous-frame references, so the history predictors fall back. PREVIOUS then
        /// adds nothing, and so do STRAIGHT_LINE and AVERAGE_2. The decode target goes back to slot
        /// 0. Before InitializeHistoryRing that slot is still unallocated, so InitializeHistoryRing
        /// calls this again after allocating it.
        /// </summary>
        private void InvalidateMainStream()
        {
            _mainStreamIsValid = false;
            _mainHistoryCurrent = _mainHistoryRing.Length > 0 ? _mainHistoryRing[0] : Array.Empty<long>();
            _mainHistoryPrevious = Array.Empty<long>();
            _mainHistoryPrevious2 = Array.Empty<long>();
        }

        #endregion

        #region 头部解析

        /// <summary>
        /// Reads header lines that start with 'H' and skips every other byte until it peeks a
        /// data-frame marker (I, P, G, S or E). That marker is left unread for ParseLogData.
        /// Reaching the end of the data also stops the loop.
        /// </summary>
        private void ParseHeader()
        {
            OnLog("[Official Parser] 开始解析头部");
            while (true)
            {
                int ch = PeekChar();
                if (ch == -1) break;
                if (ch == (int)'H')
                {
                    ReadChar();
                    ParseHeaderLine();
                }
                else if (ch == (int)'I' || ch == (int)'P' || ch == (int)'G' ||
                         ch == (int)'H' || ch == (int)'S' || ch == (int)'E')
                {
                    OnLog("[Official Parser] 数据帧开始");
                    break;
                }
                else
                {
                    ReadChar();
                }
            }
        }

        private void ParseHeaderLine()
        {
            int lineStart = _pos;
            while (_pos < _end && (_data[_pos] == ' ' || _data[_pos] == '\t'))
                _pos++;
            if (_pos > lineStart)
                lineStart = _pos;

            int colonIndex = -1;
            for (int i = _pos; i < _end; i++)
            {
                int b = _data[i];
                if (b == ':')
                {
                    colonIndex = i;
                    break;
                }
                if (b == '\n' || b == 0)
                    break;
            }

            if (colonIndex < 0)
            {
                SkipToNextLine();
                return;
            }

            if (colonIndex >= _end || _data[colonIndex] != (byte)':')
            {
                SkipToNextLine();
                return;
            }

            // AsciiToString turns each byte into one char, so bytes above 127 become the matching
            // Latin-1 characters.
            string key = AsciiToString(_data, lineStart, colonIndex - lineStart);
            int valueStart = colonIndex + 1;
            int valueEnd = valueStart;
            
            // The value runs up to the first CR or LF, or to the end of the data.
            for (int i = valueStart; i < _end; i++)
            {
                int b = _data[i];
                if (b == '\n' || b == '\r')
                    break;
                valueEnd = i + 1;
            }
            
            string value = AsciiToString(_data, valueStart, valueEnd - valueStart);
            // The cursor moves past the value only after both strings have been built from the
            // buffer.
            _pos = valueEnd;

            // Consumes one optional CR and then one optional LF, so both LF and CRLF line ends
            // work.
            if (_pos < _end && _data[_pos] == '\r')
                _pos++;
            if (_pos < _end && _data[_pos] == '\n')
                _pos++;

            ParseHeaderValue(key.Trim(), value.Trim());
        }

        /// <summary>
        /// Keys that start with 'Field ' are split on spaces into a frame letter and an info type,
        /// so 'Field P predictor' gives ('P', 'predictor'). They go to ParseFieldDef and are not
        /// stored in HeaderMetadata. All other keys are stored, and a few known ones also set
        /// parser settings. A value that fails to parse keeps the old setting, except in the
        /// two-part motorOutput and P interval forms, where TryParse writes 0 on failure.
        /// </summary>
        private void ParseHeaderValue(string key, string value)
        {
            if (!key.StartsWith("Field "))
            {
                HeaderMetadata[key] = value;
            }

            if (key.StartsWith("Field "))
            {
                var parts = key.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                // A key with fewer than three words, such as 'Field I', is ignored.
                if (parts.Length >= 3)
                {
                    string frameType = parts[1];
                    string infoType = parts[2];

                    switch (frameType)
                    {
                        case "I":
                            ParseFieldDef('I', infoType, value);
                            break;
                        case "P":
                            ParseFieldDef('P', infoType, value);
                            break;
                        case "H":
                            ParseFieldDef('H', infoType, value);
                            break;
                        case "S":
                            ParseFieldDef('S', infoType, value);
                            break;
                        case "G":
                            ParseFieldDef('G', infoType, value);
                            break;
                    }
                }
                return;
            }

            switch (key)
            {
                // This sets the MINMOTOR base as well. Whichever of minthrottle and motorOutput
                // comes later in the header decides the final _motorOutputMin.
                case "minthrottle":
                    if (int.TryParse(value, out int minThr))
                    {
                        _minThrottle = minThr;
                        _motorOutputMin = minThr;  // 初始化 motorOutputMin
                    }
                    break;
                case "maxthrottle":
                    if (int.TryParse(value, out int maxThr))
                    {
                        _maxThrottle = maxThr;
                        _motorOutputMax = maxThr;  // 初始化 motorOutputMax
                    }
                    break;
                case "vbatref":
                    if (int.TryParse(value, out int vbatRef))
                    {
                        _vbatRef = vbatRef;
                    }
                    break;
                // Expects the form 'min,max', for example '48,2047'. Any other shape leaves both
                // values unchanged.
                case "motorOutput":
                    if (value.Contains(","))
                    {
                        var motorParts = value.Split(',');
                        if (motorParts.Length == 2)
                        {
                            int.TryParse(motorParts[0], out _motorOutputMin);
                            int.TryParse(motorParts[1], out _motorOutputMax);
                        }
                    }
                    break;
                case "Data version":
                    if (int.TryParse(value, out int dataVersion))
                    {
                        _dataVersion = dataVersion;
                    }
                    break;
                // The value is clamped to at least 1, so the modulus by _frameIntervalI in
                // ShouldHaveFrame never divides by zero.
                case "I interval":
                    if (int.TryParse(value, out int iInterval))
                        _frameIntervalI = Math.Max(1, iInterval);
                    break;
                // The 'num/denom' form, such as '1/2', keeps one iteration in every two. A plain
                // number n is read as 1/n.
                case "P interval":
                    if (value.Contains("/"))
                    {
                        var pIntervalParts = value.Split('/');
                        if (pIntervalParts.Length == 2)
                        {
                            int.TryParse(pIntervalParts[0], out _frameIntervalPNum);
                            int.TryParse(pIntervalParts[1], out _frameIntervalPDenom);
                        }
                    }
                    else
                    {
                        _frameIntervalPNum = 1;
                        int.TryParse(value, out _frameIntervalPDenom);
                    }
                    break;
            }
        }

        /// <summary>
        /// Splits the comma list and replaces the matching list for the frame type completely, so a
        /// repeated header line overwrites rather than appends. Predictor, encoding and signed
        /// entries that are not numbers become 0. Frame letters other than I, P, S and G have no
        /// effect.
        /// </summary>
        private void ParseFieldDef(char frameType, string infoType, string value)
        {
            string[] parts = value.Split(',');

            switch (frameType)
            {
                case 'I':
                    switch (infoType)
                    {
                        case "name":
                            _iFieldNames.Clear();
                            _iFieldIndexMap.Clear();
                            for (int i = 0; i < parts.Length; i++)
                            {
                                string name = parts[i].Trim();
                                _iFieldNames.Add(name);
                                // A duplicated name stays twice in the list, while the map keeps
                                // the index of its last occurrence.
                                _iFieldIndexMap[name] = i;
                            }
                            // This count later sizes every history-ring slot.
                            _iFieldCount = _iFieldNames.Count;
                            
                            // 姿态相关字段检测
                            var attitudeFields = _iFieldNames.Where(n => 
                                n.Contains("attitude", StringComparison.OrdinalIgnoreCase) ||
                                n.Contains("roll", StringComparison.OrdinalIgnoreCase) ||
                                n.Contains("pitch", StringComparison.OrdinalIgnoreCase) ||
                                n.Contains("yaw", StringComparison.OrdinalIgnoreCase)).ToList();
                            // This check only produces log text. Whether the attitude filter runs
                            // is decided for each frame in ParseCommonFields, using exact field
                            // names.
                            if (attitudeFields.Count > 0)
                            {
                                OnLog($"[Parser] 发现姿态相关字段: {string.Join(", ", attitudeFields)}");
                            }
                            else
                            {
                                OnLog($"[Parser] 警告: 未发现姿态字段! 可用字段数: {_iFieldCount}");
                                var sample = _iFieldNames.Take(30).ToList();
                                OnLog($"[Parser] 可用字段样例: {string.Join(", ", sample)}" + (_iFieldNames.Count > 30 ? "..." : ""));
                            }

                            // 查找索引字段
                            _iterationFieldIndex = _iFieldIndexMap.TryGetValue("loopIteration", out int iterIdx) 
                                ? iterIdx 
                                : DEFAULT_ITERATION_INDEX;
                            // Looking both fields up by name keeps the iteration and time
                            // positions correct in any field order.
                            _timeFieldIndex = _iFieldIndexMap.TryGetValue("time", out int timeIdx) 
                                ? timeIdx 
                                : DEFAULT_TIME_INDEX;
                            break;
                        case "predictor":
                            _iFieldPredictors.Clear();
                            foreach (string p in parts)
                                _iFieldPredictors.Add(int.TryParse(p.Trim(), out int pid) ? pid : 0);
                            break;
                        case "encoding":
                            _iFieldEncodings.Clear();
                            foreach (string e in parts)
                                _iFieldEncodings.Add(int.TryParse(e.Trim(), out int eid) ? eid : 0);
                            break;
                        case "signed":
                            _iFieldSigned.Clear();
                            foreach (string s in parts)
                                _iFieldSigned.Add(int.TryParse(s.Trim(), out int sid) ? sid : 0);
                            break;
                    }
                    break;

                case 'P':
                    switch (infoType)
                    {
                        case "name":
                            _pFieldNames.Clear();
                            _pFieldIndexMap.Clear();
                            foreach (string n in parts)
                            {
                                string name = n.Trim();
                                _pFieldNames.Add(name);
                                // The map mirrors list positions, so a duplicated name maps to its
                                // last position.
                                _pFieldIndexMap[name] = _pFieldNames.Count - 1;
                            }
                            _pFieldCount = _pFieldNames.Count;
                            break;
                        case "predictor":
                            _pFieldPredictors.Clear();
                            foreach (string p in parts)
                                _pFieldPredictors.Add(int.TryParse(p.Trim(), out int pid) ? pid : 0);
                            break;
                        case "encoding":
                            _pFieldEncodings.Clear();
                            foreach (string e in parts)
                                _pFieldEncodings.Add(int.TryParse(e.Trim(), out int eid) ? eid : 0);
                            break;
                        case "signed":
                            _pFieldSigned.Clear();
                            foreach (string s in parts)
                                _pFieldSigned.Add(int.TryParse(s.Trim(), out int sid) ? sid : 0);
                            break;
                    }
                    break;

                case 'S':
                    switch (infoType)
                    {
                        case "name":
                            _sFieldNames.Clear();
                            _sFieldIndexMap.Clear();
                            foreach (string n in parts)
                            {
                                string name = n.Trim();
                                _sFieldNames.Add(name);
                                _sFieldIndexMap[name] = _sFieldNames.Count - 1;
                            }
                            _sFieldCount = _sFieldNames.Count;
                            // The new array is zeroed and sized for ParseSlowFrame. Any S values
                            // held from an earlier definition are discarded.
                            _sCurrentFrame = new long[_sFieldCount];
                            break;
                        case "predictor":
                            _sFieldPredictors.Clear();
                            foreach (string p in parts)
                                _sFieldPredictors.Add(int.TryParse(p.Trim(), out int pid) ? pid : 0);
                            break;
                        case "encoding":
                            _sFieldEncodings.Clear();
                            foreach (string e in parts)
                                _sFieldEncodings.Add(int.TryParse(e.Trim(), out int eid) ? eid : 0);
                            break;
                        case "signed":
                            _sFieldSigned.Clear();
                            foreach (string s in parts)
                                _sFieldSigned.Add(int.TryParse(s.Trim(), out int sid) ? sid : 0);
                            break;
                    }
                    break;

                case 'G':
                    switch (infoType)
                    {
                        case "name":
                            _gFieldNames.Clear();
                            _gFieldIndexMap.Clear();
                            foreach (string n in parts)
                            {
                                string name = n.Trim();
                                _gFieldNames.Add(name);
                                _gFieldIndexMap[name] = _gFieldNames.Count - 1;
                            }
                            _gFieldCount = _gFieldNames.Count;
                            // The new array is zeroed and sized for ParseGPSFrame. Any G values
                            // held from an earlier definition are discarded.
                            _gCurrentFrame = new long[_gFieldCount];
                            break;
                        case "predictor":
                            _gFieldPredictors.Clear();
                            foreach (string p in parts)
                                _gFieldPredictors.Add(int.TryParse(p.Trim(), out int pid) ? pid : 0);
                            break;
                        case "encoding":
                            _gFieldEncodings.Clear();
                            foreach (string e in parts)
                                _gFieldEncodings.Add(int.TryParse(e.Trim(), out int eid) ? eid : 0);
                            break;
                        case "signed":
                            _gFieldSigned.Clear();
                            foreach (string s in parts)
                                _gFieldSigned.Add(int.TryParse(s.Trim(), out int sid) ? sid : 0);
                            break;
                    }
                    break;
            }
        }

        /// <summary>
        /// Allocates three fresh zeroed slots of _iFieldCount longs and resets the pointers onto
        /// them. It must run after the header has been parsed and before ParseLogData.
        /// </summary>
        private void InitializeHistoryRing()
        {
            int count = _iFieldCount;
            _mainHistoryRing = new long[3][];
            for (int i = 0; i < 3; i++)
            {
                _mainHistoryRing[i] = new long[count];
            }
            InvalidateMainStream();
        }

        #endregion

        #region 数据解析

        /// <summary>
        /// Reads one marker byte and dispatches it to a frame parser, repeating until the data
        /// ends. Bytes that are not markers are skipped, and 10000 of them in a row stop the parse.
        /// When a parser throws, one more byte is skipped and the hunt for markers goes on. An end
        /// event ('E' type 4) moves the cursor to the end and so finishes the loop.
        /// </summary>
        private void ParseLogData()
        {
            OnLog("[Official Parser] 开始解析数据帧");
            InvalidateMainStream();

            int iFrameCount = 0;
            int pFrameCount = 0;
            int invalidatedPFrameCount = 0;
            int consecutiveInvalidFrames = 0;
            int lastValidPos = _pos;
            int localConsecutiveInvalid = 0;
            int lastProgressPercent = 0;

            while (_pos < _end)
            {
                int frameType = ReadChar();
                if (_eof || frameType == -1) break;

                // Percentage of bytes consumed so far. It is logged whenever it has risen by at
                // least 20 since the last report, for example at 20 and then 40.
                int currentProgress = (int)((_pos * 100) / _end);
                if (currentProgress >= lastProgressPercent + 20)
                {
                    OnLog($"[Official Parser] 解析进度: {currentProgress}% ({_frames.Count} 帧)");
                    lastProgressPercent = currentProgress;
                }

                if (!IsFrameType(frameType))
                {
                    consecutiveInvalidFrames++;
                    if (consecutiveInvalidFrames == 10000)
                    {
                        break;
                    }

                    // If the cursor has not moved past the position recorded at the previous
                    // invalid byte, then after 100 such cases it jumps up to 100 bytes ahead.
                    if (_pos <= lastValidPos)
                    {
                        localConsecutiveInvalid++;
                        if (localConsecutiveInvalid >= 100)
                        {
                            _pos = Math.Min(_pos + 100, _end);
                            localConsecutiveInvalid = 0;
                        }
                    }
                    else
                    {
                        localConsecutiveInvalid = 0;
                    }
                    lastValidPos = _pos;
                    continue;
                }
                else
                {
                    consecutiveInvalidFrames = 0;
                    localConsecutiveInvalid = 0;
                }

                // Errors inside a frame parser never end the parse. Both catch blocks advance one
                // byte and carry on.
                try
                {
                    switch (frameType)
                    {
                        case 'I':
                            ParseIntraframe(false);
                            iFrameCount++;
                            break;
                        case 'P':
                            ParseInterframe(false);
                            iFrameCount++;
                            pFrameCount++;
                            if (!_mainStreamIsValid)
                                invalidatedPFrameCount++;
                            break;
                        case 'H':
                            ParseGPSHomeFrame();
                            break;
                        case 'G':
                            ParseGPSFrame();
                            break;
                        case 'S':
                            ParseSlowFrame();
                            break;
                        case 'E':
                            ParseEventFrame();
                            break;
                        case 'F':
                            break;
                    }
                }
                catch (IndexOutOfRangeException)
                {
                    _pos = Math.Min(_pos + 1, _end);
                }
                catch
                {
                    _pos = Math.Min(_pos + 1, _end);
                }
            }

            if (_frames.Count > 0)
            {
                BlackBoxFrame firstFrame = _frames[0];
                BlackBoxFrame lastFrame = _frames[_frames.Count - 1];
                OnLog($"[Official Parser] 解析完成: {_frames.Count} 帧, 首帧={firstFrame.Time / 1000.0:F1}s, 末帧={lastFrame.Time / 1000.0:F1}s");
            }
        }

        /// <summary>
        /// Accepts I, P, E, S, G and H as frame starts. ParseLogData counts any other byte as junk.
        /// </summary>
        private bool IsFrameType(int command)
        {
            return command == 'I' || command == 'P' || command == 'E' ||
                   command == 'S' || command == 'G' || command == 'H';
        }

        #endregion

        #region I帧解析

        private void ParseIntraframe(bool raw)
        {
            long[] current = _mainHistoryCurrent;
            long[] previous = _mainHistoryPrevious;

            ParseFrame(_iFieldNames, _iFieldPredictors, _iFieldEncodings, _iFieldSigned,
                       current, previous, null, 0, raw);

            CompleteIntraframe(raw);
        }

        private void CompleteIntraframe(bool raw)
        {
            long iteration = _mainHistoryCurrent.Length > _iterationFieldIndex ? _mainHistoryCurrent[_iterationFieldIndex] : 0;
            long time = _mainHistoryCurrent.Length > _timeFieldIndex ? _mainHistoryCurrent[_timeFieldIndex] : 0;

            // I帧跳跃检测
            bool stillInvalid = false;
            if (_lastMainFrameIteration != -1 && !raw)
            {
                bool iterationTooLarge = iteration < 1000 && _lastMainFrameIteration > 10000;
                bool timeTooLarge = time < 1000000 && _lastMainFrameTime > 100000000;
                stillInvalid = iterationTooLarge || timeTooLarge;

                if (stillInvalid)
                {
                    _mainHistoryPrevious = Array.Empty<long>();
                    _mainHistoryPrevious2 = Array.Empty<long>();
                    _mainStreamIsValid = false;
                    _lastMainFrameIteration = -1;
                    _lastMainFrameTime = 0;
                }
            }

            if (_lastMainFrameIteration != -1)
            {
                _lastSkippedFrames = CountIntentionallySkippedFramesTo((int)iteration);
            }

            if (stillInvalid)
            {
                if (_mainHistoryCurrent == _mainHistoryRing[0])
                    _mainHistoryCurrent = _mainHistoryRing[1];
                else if (_mainHistoryCurrent == _mainHistoryRing[1])
                    _mainHistoryCurrent = _mainHistoryRing[2];
                else
                    _mainHistoryCurrent = _mainHistoryRing[0];
                return;
            }

            _lastMainFrameIteration = (int)iteration;
            _lastMainFrameTime = time;
            _mainStreamIsValid = true;

            long[] newFrame = _mainHistoryCurrent;

            _mainHistoryPrevious = _mainHistoryCurrent;
            _mainHistoryPrevious2 = _mainHistoryCurrent;

            // The slots rotate 0, 1, 2, 0. The slot just committed is never the next decode
            // target, so previous and previous2 stay intact while the next frame is written.
            if (_mainHistoryCurrent == _mainHistoryRing[0])
                _mainHistoryCurrent = _mainHistoryRing[1];
            else if (_mainHistoryCurrent == _mainHistoryRing[1])
                _mainHistoryCurrent = _mainHistoryRing[2];
            else
                _mainHistoryCurrent = _mainHistoryRing[0];

            CreateFrameFromCurrent(newFrame);
        }

        #endregion

        #region P帧解析

        private void ParseInterframe(bool raw)
        {
            long[] current = _mainHistoryCurrent;
            long[] previous = _mainHistoryPrevious;
            long[] previous2 = _mainHistoryPrevious2;

            _lastSkippedFrames = CountIntentionallySkippedFrames();

            var pFieldPredictors = _pFieldPredictors.Count > 0 ? _pFieldPredictors : _iFieldPredictors;
            var pFieldEncodings = _pFieldEncodings.Count > 0 ? _pFieldEncodings : _iFieldEncodings;
            var pFieldSigned = _pFieldSigned.Count > 0 ? _pFieldSigned : _iFieldSigned;

            ParseFrame(_iFieldNames, pFieldPredictors, pFieldEncodings, pFieldSigned,
                       current, previous, previous2, _lastSkippedFrames, raw);

            CompleteInterframe(raw);
        }

        /// <summary>
        /// Commits the P frame unless a restart shows, using the same thresholds as
        /// CompleteIntraframe. On a restart the history shifts and the ring advances, but no frame
        /// is emitted. A big jump in both time and iteration is only logged, and the frame is still
        /// kept. When the stream is not valid, no checks run: the frame is accepted and the stream
        /// is marked valid.
        /// </summary>
        private void CompleteInterframe(bool raw)
        {
            long time = _mainHistoryCurrent.Length > _timeFieldIndex ? _mainHistoryCurrent[_timeFieldIndex] : 0;
            long iteration = _mainHistoryCurrent.Length > _iterationFieldIndex ? _mainHistoryCurrent[_iterationFieldIndex] : 0;

            if (_mainStreamIsValid && !raw)
            {
                // 检查大跳跃 (严格按照 Assets.js 1093-1097)
                bool bigJumpDetected = (time > _lastMainFrameTime + MAXIMUM_TIME_JUMP_BETWEEN_FRAMES) && 
                                       (iteration > _lastMainFrameIteration + MAXIMUM_ITERATION_JUMP_BETWEEN_FRAMES);
                bool iterationTooLarge = iteration < 1000 && _lastMainFrameIteration > 10000;
                bool timeTooLarge = time < 1000000 && _lastMainFrameTime > 100000000;

                if (bigJumpDetected)
                {
                    OnLog($"[P帧] 检测到大跳跃: iteration {_lastMainFrameIteration} -> {iteration}, time {_lastMainFrameTime/1000.0:F1}ms -> {time/1000.0:F1}ms");
                }
                else if (iterationTooLarge || timeTooLarge)
                {
                    _mainHistoryPrevious2 = _mainHistoryPrevious;
                    _mainHistoryPrevious = _mainHistoryCurrent;

                    if (_mainHistoryCurrent == _mainHistoryRing[0])
                        _mainHistoryCurrent = _mainHistoryRing[1];
                    else if (_mainHistoryCurrent == _mainHistoryRing[1])
                        _mainHistoryCurrent = _mainHistoryRing[2];
                    else
                        _mainHistoryCurrent = _mainHistoryRing[0];
                    return;
                }
            }

            if (!_mainStreamIsValid)
            {
                _mainStreamIsValid = true;
            }

            long[] newFrame = _mainHistoryCurrent;

            // History shifts by one place before the target advances, so the next frame sees this
            // frame as previous and the old previous as previous2.
            _mainHistoryPrevious2 = _mainHistoryPrevious;
            _mainHistoryPrevious = _mainHistoryCurrent;

            if (_mainHistoryCurrent == _mainHistoryRing[0])
                _mainHistoryCurrent = _mainHistoryRing[1];
            else if (_mainHistoryCurrent == _mainHistoryRing[1])
                _mainHistoryCurrent = _mainHistoryRing[2];
            else
                _mainHistoryCurrent = _mainHistoryRing[0];

            // Last iteration and time are updated before the frame is built, so the skipped-frame
            // count for the next P frame starts from this iteration.
            _lastMainFrameIteration = (int)iteration;
            _lastMainFrameTime = time;
            CreateFrameFromCurrent(newFrame);
        }

        #endregion

        #region S帧/G帧/事件帧解析

        /// <summary>
        /// Home frames are not decoded. The cursor moves to the next byte that SkipToNextFrame
        /// treats as a boundary.
        /// </summary>
        private void ParseGPSHomeFrame() => SkipToNextFrame();

        /// <summary>
        /// Decodes a G frame into _gCurrentFrame, which persists between G frames. PREVIOUS fields
        /// therefore add the last G value of the same field, and time-predicted fields add the last
        /// accepted main frame's time. HOME_COORD and unknown predictors add nothing. Without G
        /// field names, the frame is skipped to the next boundary byte.
        /// </summary>
        private void ParseGPSFrame()
        {
            if (_gFieldCount == 0)
            {
                SkipToNextFrame();
                return;
            }

            if (_gCurrentFrame.Length < _gFieldCount)
                _gCurrentFrame = new long[_gFieldCount];

            long[] result = _gCurrentFrame;
            for (int i = 0; i < _gFieldCount; i++)
            {
                int predictor = (i < _gFieldPredictors.Count) ? _gFieldPredictors[i] : 0;
                int encoding = (i < _gFieldEncodings.Count) ? _gFieldEncodings[i] : 0;
                long value;

                switch (encoding)
                {
                    case FLIGHT_LOG_FIELD_ENCODING_SIGNED_VB:
                        value = ReadSignedVB();
                        break;
                    case FLIGHT_LOG_FIELD_ENCODING_UNSIGNED_VB:
                        value = (long)ReadUnsignedVB();
                        break;
                    case FLIGHT_LOG_FIELD_ENCODING_TAG2_3S32:
                    {
                        int leadByte = ReadByte();
                        int selector = leadByte & 0x03;
                        long[] bytes = new long[3];
                        for (int j = 0; j < 3; j++)
                        {
                            int b = ReadByte();
                            if (b < 0) b = 0;
                            bytes[j] = ((b & 0x7F) | ((b & 0x80) << 1)) << (8 * j);
                        }
                        value = bytes[0] + (bytes[1] << 8) + (bytes[2] << 16);
                        if (((leadByte >> (selector * 2)) & 0x80) != 0)
                            value |= 0xFF000000L;
                        break;
                    }
                    default:
                        value = ReadSignedVB();
                        break;
                }

                switch (predictor)
                {
                    case FLIGHT_LOG_FIELD_PREDICTOR_PREVIOUS:
                        value += result[i];   // 上一个 G 帧的同一字段（本字段尚未覆盖）
                        break;
                    case FLIGHT_LOG_FIELD_PREDICTOR_LAST_MAIN_FRAME_TIME:
                        value += _lastMainFrameTime;
                        break;
                    case FLIGHT_LOG_FIELD_PREDICTOR_0:
                    case FLIGHT_LOG_FIELD_PREDICTOR_HOME_COORD:
                    default:
                        break;
                }
                result[i] = value;
            }

            if (_gCurrentFrame.Length > 0)
                _lastGTime = _gCurrentFrame[0];
        }

        /// <summary>
        /// Decodes an S frame into _sCurrentFrame, whose values carry into every main frame emitted
        /// afterwards. PREVIOUS and STRAIGHT_LINE both add the field's last S value, and the 1500
        /// predictor adds a constant. For example, a decoded 3 with PREVIOUS after an earlier 40
        /// stores 43.
        /// </summary>
        private void ParseSlowFrame()
        {
            if (_sFieldCount == 0)
            {
                SkipToNextFrame();
                return;
            }

            if (_sCurrentFrame.Length < _sFieldCount)
                _sCurrentFrame = new long[_sFieldCount];

            for (int i = 0; i < _sFieldCount; i++)
            {
                int predictor = (i < _sFieldPredictors.Count) ? _sFieldPredictors[i] : 0;
                int encoding = (i < _sFieldEncodings.Count) ? _sFieldEncodings[i] : 0;
                long value;

                switch (encoding)
                {
                    case FLIGHT_LOG_FIELD_ENCODING_SIGNED_VB:
                        value = ReadSignedVB();
                        break;
                    case FLIGHT_LOG_FIELD_ENCODING_UNSIGNED_VB:
                        value = (long)ReadUnsignedVB();
                        break;
                    case FLIGHT_LOG_FIELD_ENCODING_TAG2_3S32:
                    {
                        int leadByte = ReadByte();
                        int bitOffset = (leadByte & 0x03) * 8;
                        long[] words = new long[3];
                        for (int j = 0; j < 3; j++)
                        {
                            if (bitOffset + j < 8)
                                words[j] = ReadSignedInt32();
                        }
                        value = words[(leadByte >> 2) & 0x03];
                        break;
                    }
                    default:
                        value = ReadSignedVB();
                        break;
                }

                switch (predictor)
                {
                    case FLIGHT_LOG_FIELD_PREDICTOR_PREVIOUS:
                        value += _sCurrentFrame[i];
                        break;
                    case FLIGHT_LOG_FIELD_PREDICTOR_STRAIGHT_LINE:
                        value += _sCurrentFrame[i];
                        break;
                    case FLIGHT_LOG_FIELD_PREDICTOR_1500:
                        value += 1500;
                        break;
                    case FLIGHT_LOG_FIELD_PREDICTOR_HOME_COORD:
                        break;
                    case FLIGHT_LOG_FIELD_PREDICTOR_0:
                    default:
                        break;
                }
                _sCurrentFrame[i] = value;
            }
        }

        /// <summary>
        /// Reads the event type byte. Types 1 to 3 skip a fixed number of payload bytes, and type 4
        /// moves the cursor to the end, which stops ParseLogData. Any other type skips to the next
        /// boundary byte.
        /// </summary>
        private void ParseEventFrame()
        {
            int eventType = ReadByte();
            switch (eventType)
            {
                case 1:
                    SkipBytes(2);
                    break;
                case 2:
                    SkipBytes(1);
                    break;
                case 3:
                    SkipBytes(2);
                    break;
                case 4:
                    _pos = _end;
                    break;
                default:
                    SkipToNextFrame();
                    break;
            }
        }

        #endregion

        #region I/P 帧字段解码

        /// <summary>
        /// Walks the field list once. Each field's raw value is read by its encoding, and the value
        /// plus its predictor base is stored in current. The grouped encodings read several fields
        /// from one tagged block and advance i by the group size, so the header's field order must
        /// match the byte stream exactly. When raw is set, the predictor becomes 0 everywhere
        /// except for INC and the plain time path.
        /// </summary>
        private void ParseFrame(
            List<string> fieldNames,
            List<int> predictors,
            List<int> encodings,
            List<int> signed,
            long[] current,
            long[] previous,
            long[] previous2,
            int skippedFrames,
            bool raw)
        {
            // Scratch buffer for one block. Eight entries cover the largest group, TAG8_8SVB.
            long[] values = new long[8];
            int i = 0;

            while (i < fieldNames.Count)
            {
                int predictor = (i < predictors.Count) ? predictors[i] : 0;
                int encoding = (i < encodings.Count) ? encodings[i] : 0;

                // A field named 'time' at the time index, with predictor 0 and unsigned encoding,
                // is stored exactly as read.
                if (i == _timeFieldIndex && fieldNames[i] == "time" &&
                    predictor == FLIGHT_LOG_FIELD_PREDICTOR_0 &&
                    encoding == FLIGHT_LOG_FIELD_ENCODING_UNSIGNED_VB)
                {
                    current[i] = (long)ReadUnsignedVB();
                    i++;
                }
                else if (predictor == FLIGHT_LOG_FIELD_PREDICTOR_INC)
                {
                    // INC reads no bytes. Its value is previous + skipped + 1, or skipped + 1 when
                    // there is no history. For example, a previous value of 100 with 0 skipped
                    // gives 101.
                    if (i < current.Length)
                    {
                        current[i] = skippedFrames + 1;
                        if (previous != null && previous.Length > i)
                            current[i] += previous[i];
                    }
                    i++;
                }
                else if (predictor == FLIGHT_LOG_FIELD_PREDICTOR_LAST_MAIN_FRAME_TIME)
                {
                    // This branch reads a single value. ApplyPrediction then adds the time field
                    // of the previous accepted main frame.
                    switch (encoding)
                    {
                        case FLIGHT_LOG_FIELD_ENCODING_SIGNED_VB: values[0] = ReadSignedVB(); break;
                        case FLIGHT_LOG_FIELD_ENCODING_UNSIGNED_VB: values[0] = (long)ReadUnsignedVB(); break;
                        case FLIGHT_LOG_FIELD_ENCODING_NEG_14BIT: values[0] = -SignExtend14Bit((int)(ReadUnsignedVB() & 0x3FFF)); break;
                        default: values[0] = ReadSignedVB(); break;
                    }

                    if (i < current.Length)
                    {
                        int p = raw ? FLIGHT_LOG_FIELD_PREDICTOR_0 : predictor;
                        current[i] = ApplyPrediction(i, p, values[0], current, previous, previous2);
                    }
                    i++;
                }
                else
                {
                    switch (encoding)
                    {
                        case FLIGHT_LOG_FIELD_ENCODING_SIGNED_VB:
                            values[0] = ReadSignedVB();
                            break;
                        case FLIGHT_LOG_FIELD_ENCODING_UNSIGNED_VB:
                            values[0] = (long)ReadUnsignedVB();
                            break;
                        case FLIGHT_LOG_FIELD_ENCODING_NEG_14BIT:
                            values[0] = -SignExtend14Bit((int)(ReadUnsignedVB() & 0x3FFF));
                            break;
                        // A data version below 2 selects the older nibble layout; the two readers
                        // differ in nibble order and byte order.
                        case FLIGHT_LOG_FIELD_ENCODING_TAG8_4S16:
                            if (_dataVersion < 2)
                                ReadTag8_4S16_V1(values);
                            else
                                ReadTag8_4S16_V2(values);
                            // Each of the four values gets its own field's predictor. A group that
                            // runs past the end of the array still consumes its bytes, and the
                            // extra values are dropped.
                            for (int j = 0; j < 4; j++)
                            {
                                if (i >= current.Length) { i++; break; }
                                int p = raw ? FLIGHT_LOG_FIELD_PREDICTOR_0 : (i < predictors.Count ? predictors[i] : 0);
                                current[i] = ApplyPrediction(i, p, values[j], current, previous, previous2);
                                i++;
                            }
                            // continue skips the single-value store below, because i has already
                            // been advanced once per value.
                            continue;
                        case FLIGHT_LOG_FIELD_ENCODING_TAG2_3S32:
                        {
                            ReadTag2_3S32(values);
                            for (int j = 0; j < 3; j++)
                            {
                                if (i >= current.Length) { i++; break; }
                                int p = raw ? FLIGHT_LOG_FIELD_PREDICTOR_0 : (i < predictors.Count ? predictors[i] : 0);
                                current[i] = ApplyPrediction(i, p, values[j], current, previous, previous2);
                                i++;
                            }
                            continue;
                        }
                        case FLIGHT_LOG_FIELD_ENCODING_TAG2_3SVARIABLE:
                        {
                            ReadTag2_3SVariable(values);
                            for (int j = 0; j < 3; j++)
                            {
                                if (i >= current.Length) { i++; break; }
                                int p = raw ? FLIGHT_LOG_FIELD_PREDICTOR_0 : (i < predictors.Count ? predictors[i] : 0);
                                current[i] = ApplyPrediction(i, p, values[j], current, previous, previous2);
                                i++;
                            }
                            continue;
                        }
                        // The group is this field plus up to seven following fields with the same
                        // encoding. For example, three adjacent TAG8_8SVB fields form one group of
                        // three, read with a single header byte.
                        case FLIGHT_LOG_FIELD_ENCODING_TAG8_8SVB:
                        {
                            int valueCount = 1;
                            for (int j = i + 1; j < i + 8 && j < fieldNames.Count; j++)
                            {
                                if (j < encodings.Count && encodings[j] != FLIGHT_LOG_FIELD_ENCODING_TAG8_8SVB)
                                    break;
                                valueCount++;
                            }
                            ReadTag8_8SVB(values, valueCount);
                            for (int j = 0; j < valueCount; j++)
                            {
                                if (i >= current.Length) { i++; break; }
                                int p = raw ? FLIGHT_LOG_FIELD_PREDICTOR_0 : (i < predictors.Count ? predictors[i] : 0);
                                current[i] = ApplyPrediction(i, p, values[j], current, previous, previous2);
                                i++;
                            }
                            continue;
                        }
                        // NULL reads no bytes, so the field becomes just its predictor base.
                        case FLIGHT_LOG_FIELD_ENCODING_NULL:
                            values[0] = 0;
                            break;
                        default:
                            values[0] = ReadSignedVB();
                            break;
                    }

                    if (i < current.Length)
                    {
                        int p = raw ? FLIGHT_LOG_FIELD_PREDICTOR_0 : predictor;
                        current[i] = ApplyPrediction(i, p, values[0], current, previous, previous2);
                    }
                    i++;
                }
            }
        }

        /// <summary>
        /// Adds the base named by predictor to a decoded delta and returns the sum. History bases
        /// add nothing when the slot they need is empty or too short. STRAIGHT_LINE with previous
        /// 10 and previous2 6 adds 14. AVERAGE_2 with 10 and 7 adds 8, since integer division
        /// truncates. MOTOR_0 adds motor[0] from the same frame, so motor[0] must be decoded before
        /// any field that uses it.
        /// </summary>
        private long ApplyPrediction(int fieldIndex, int predictor, long value,
            long[] current, long[] previous, long[] previous2)
        {
            switch (predictor)
            {
                case FLIGHT_LOG_FIELD_PREDICTOR_0:
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_PREVIOUS:
                    if (previous != null && fieldIndex < previous.Length)
                        value += previous[fieldIndex];
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_STRAIGHT_LINE:
                    if (previous != null && fieldIndex < previous.Length)
                    {
                        if (previous2 != null && fieldIndex < previous2.Length)
                            value += 2 * previous[fieldIndex] - previous2[fieldIndex];
                        else
                            value += previous[fieldIndex];
                    }
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_AVERAGE_2:
                    if (previous != null && previous2 != null &&
                        fieldIndex < previous.Length && fieldIndex < previous2.Length)
                        value += (previous[fieldIndex] + previous2[fieldIndex]) / 2;
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_MINTHROTTLE:
                    value += _minThrottle;
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_MINMOTOR:
                    value += _motorOutputMin;
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_MOTOR_0:
                    if (_iFieldIndexMap.TryGetValue("motor[0]", out int motor0Idx) && current.Length > motor0Idx)
                        value += current[motor0Idx];
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_1500:
                    value += 1500;
                    break;
                case FLIGHT_LOG_FIELD_PREDICTOR_VBATREF:
                    value += _vbatRef;
                    break;
                // Takes the time from the previous history slot, not from _lastMainFrameTime. The
                // two can differ after a restart.
                case FLIGHT_LOG_FIELD_PREDICTOR_LAST_MAIN_FRAME_TIME:
                    if (_mainHistoryPrevious.Length > _timeFieldIndex)
                        value += _mainHistoryPrevious[_timeFieldIndex];
                    break;
                default:
                    break;
            }
            return value;
        }

        #endregion

        #region 帧间隔检查

        private bool ShouldHaveFrame(int frameIndex)
        {
            return (((frameIndex % _frameIntervalI) + _frameIntervalPNum - 1) % _frameIntervalPDenom) < _frameIntervalPNum;
        }

        /// <summary>
        /// Counts the unlogged iterations directly after the last accepted one, stopping at the
        /// first iteration that should be logged. Returns 0 before any frame has been accepted.
        /// </summary>
        private int CountIntentionallySkippedFrames()
        {
            if (_lastMainFrameIteration == -1) return 0;
            int count = 0;
            for (int i = _lastMainFrameIteration + 1; !ShouldHaveFrame(i); i++)
                count++;
            return count;
        }

        /// <summary>
        /// Counts the unlogged iterations strictly between the last accepted iteration and
        /// targetIteration. Returns 0 before any frame, or when the target is not ahead.
        /// </summary>
        private int CountIntentionallySkippedFramesTo(int targetIteration)
        {
            if (_lastMainFrameIteration == -1) return 0;
            int count = 0;
            for (int i = _lastMainFrameIteration + 1; i < targetIteration; i++)
                if (!ShouldHaveFrame(i)) count++;
            return count;
        }

        #endregion

        #region 标签编码解码

        /// <summary>
        /// Reads a selector byte of four 2-bit codes, lowest bits first. Code 0 is zero and reads
        /// no bytes, 1 is a 4-bit value, 2 a signed byte, and 3 a little-endian 16-bit value. A
        /// nibble code reads one byte: its low nibble is this value, and its high nibble always
        /// becomes the next value, using up that value's code. For example, code 1 with byte 0xF3
        /// gives 3 and then −1.
        /// </summary>
        private void ReadTag8_4S16_V1(long[] values)
        {
            int selector = ReadByte();
            if (selector < 0)
            {
                for (int i = 0; i < 4; i++) values[i] = 0;
                return;
            }

            for (int i = 0; i < 4; i++, selector >>= 2)
            {
                switch (selector & 0x03)
                {
                    case 0x00:
                        values[i] = 0;
                        break;
                    case 0x01:
                        int nibble = ReadByte();
                        if (nibble < 0) { values[i] = 0; break; }
                        values[i] = SignExtend4Bit(nibble & 0x0F);
                        if (++i < 4)
                        {
                            selector >>= 2;
                            values[i] = SignExtend4Bit(nibble >> 4);
                        }
                        break;
                    case 0x02:
                        int b = ReadByte();
                        values[i] = (b < 0) ? 0 : SignExtend8Bit(b);
                        break;
                    case 0x03:
                        int b1 = ReadByte();
                        int b2 = ReadByte();
                        if (b1 < 0 || b2 < 0) { values[i] = 0; break; }
                        values[i] = SignExtend16Bit(b1 | (b2 << 8));
                        break;
                }
            }
        }

        /// <summary>
        /// Uses the same selector codes, but reads bytes as a stream of nibbles, high nibble first,
        /// and 16-bit values are big-endian. A 4-bit value can leave half a byte in buffer, and a
        /// following wider value starts from that leftover. For example, codes 1 then 2 with bytes
        /// 0x5A 0xBC give 5, then 0xAB as a signed byte, which is −85, leaving 0xC.
        /// </summary>
        private void ReadTag8_4S16_V2(long[] values)
        {
            int selector = ReadByte();
            if (selector < 0)
            {
                for (int i = 0; i < 4; i++) values[i] = 0;
                return;
            }

            int nibbleIndex = 0;
            int buffer = 0;

            for (int i = 0; i < 4; i++, selector >>= 2)
            {
                int sel = selector & 0x03;
                switch (sel)
                {
                    case 0x00:
                        values[i] = 0;
                        break;
                    case 0x01:
                        if (nibbleIndex == 0) { buffer = ReadByte(); if (buffer < 0) { values[i] = 0; nibbleIndex = 1; break; } values[i] = SignExtend4Bit(buffer >> 4); nibbleIndex = 1; }
                        else { values[i] = SignExtend4Bit(buffer & 0x0F); nibbleIndex = 0; }
                        break;
                    case 0x02:
                        if (nibbleIndex == 0) { int b = ReadByte(); values[i] = (b < 0) ? 0 : SignExtend8Bit(b); }
                        else { int bv = ((buffer & 0x0F) << 4); buffer = ReadByte(); if (buffer < 0) { values[i] = 0; break; } bv |= (buffer >> 4); values[i] = SignExtend8Bit(bv); }
                        break;
                    case 0x03:
                        if (nibbleIndex == 0) { int b1 = ReadByte(); int b2 = ReadByte(); if (b1 < 0 || b2 < 0) { values[i] = 0; buffer = 0; } else { values[i] = SignExtend16Bit((b1 << 8) | b2); buffer = b2; } }
                        else { int lo = ReadByte(); int hi = ReadByte(); if (lo < 0 || hi < 0) { values[i] = 0; buffer = 0; } else { values[i] = SignExtend16Bit(((buffer & 0x0F) << 12) | (lo << 4) | (hi >> 4)); buffer = hi; } }
                        break;
                }
            }
        }

        /// <summary>
        /// Reads three values whose sizes depend on the top two bits of the lead byte. 0 packs
        /// three 2-bit values into the lead byte. 1 puts a 4-bit value there plus two nibbles in
        /// the next byte. 2 reads three 6-bit values across three bytes. 3 takes a size of 1 to 4
        /// little-endian bytes for each value from the lead byte's low bit pairs. For example, 0x1B
        /// gives 1, −2, −1.
        /// </summary>
        private void ReadTag2_3S32(long[] values)
        {
            int leadByte = ReadByte();
            if (leadByte < 0) { for (int i = 0; i < 3; i++) values[i] = 0; return; }

            int selector = leadByte >> 6;
            switch (selector)
            {
                case 0:
                    values[0] = SignExtend2Bit((leadByte >> 4) & 0x03);
                    values[1] = SignExtend2Bit((leadByte >> 2) & 0x03);
                    values[2] = SignExtend2Bit(leadByte & 0x03);
                    break;
                case 1:
                    values[0] = SignExtend4Bit(leadByte & 0x0F);
                    leadByte = ReadByte();
                    if (leadByte < 0) { values[1] = 0; values[2] = 0; break; }
                    values[1] = SignExtend4Bit(leadByte >> 4);
                    values[2] = SignExtend4Bit(leadByte & 0x0F);
                    break;
                case 2:
                    values[0] = SignExtend6Bit(leadByte & 0x3F);
                    leadByte = ReadByte();
                    if (leadByte < 0) { values[1] = 0; values[2] = 0; break; }
                    values[1] = SignExtend6Bit(leadByte & 0x3F);
                    leadByte = ReadByte();
                    if (leadByte < 0) { values[2] = 0; break; }
                    values[2] = SignExtend6Bit(leadByte & 0x3F);
                    break;
                case 3:
                    for (int i = 0; i < 3; i++)
                    {
                        switch ((leadByte >> (i * 2)) & 0x03)
                        {
                            case 0:
                                int b = ReadByte();
                                values[i] = (b < 0) ? 0 : SignExtend8Bit(b);
                                break;
                            case 1:
                                int b1 = ReadByte();
                                int b2 = ReadByte();
                                if (b1 < 0 || b2 < 0) { values[i] = 0; break; }
                                values[i] = SignExtend16Bit(b1 | (b2 << 8));
                                break;
                            case 2:
                                int b3 = ReadByte();
                                int b4 = ReadByte();
                                int b5 = ReadByte();
                                if (b3 < 0 || b4 < 0 || b5 < 0) { values[i] = 0; break; }
                                values[i] = SignExtend24Bit(b3 | (b4 << 8) | (b5 << 16));
                                break;
                            case 3:
                                int b6 = ReadByte();
                                int b7 = ReadByte();
                                int b8 = ReadByte();
                                int b9 = ReadByte();
                                if (b6 < 0 || b7 < 0 || b8 < 0 || b9 < 0) { values[i] = 0; break; }
                                values[i] = b6 | (b7 << 8) | (b8 << 16) | (b9 << 24);
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Works like ReadTag2_3S32, but selectors 1 and 2 split the bits unevenly: 5, 5 and 4 bits
        /// over two bytes, or 8, 7 and 7 bits over three bytes. For example, selector 1 with lead
        /// byte 0x43 and next byte 0x2F gives 1, then 18 read as 5 bits, which is −14, then 0xF,
        /// which is −1.
        /// </summary>
        private void ReadTag2_3SVariable(long[] values)
        {
            int leadByte = ReadByte();
            if (leadByte < 0) { for (int i = 0; i < 3; i++) values[i] = 0; return; }

            int selector = leadByte >> 6;
            switch (selector)
            {
                case 0:
                    values[0] = SignExtend2Bit((leadByte >> 4) & 0x03);
                    values[1] = SignExtend2Bit((leadByte >> 2) & 0x03);
                    values[2] = SignExtend2Bit(leadByte & 0x03);
                    break;
                case 1:
                    values[0] = SignExtend5Bit((leadByte & 0x3E) >> 1);
                    int b = ReadByte();
                    if (b < 0) { values[1] = 0; values[2] = 0; break; }
                    values[1] = SignExtend5Bit(((leadByte & 0x01) << 4) | ((b & 0xF0) >> 4));
                    values[2] = SignExtend4Bit(b & 0x0F);
                    break;
                case 2:
                    int b2 = ReadByte();
                    if (b2 < 0) { values[0] = 0; values[1] = 0; values[2] = 0; break; }
                    values[0] = SignExtend8Bit(((leadByte & 0x3F) << 2) | ((b2 & 0xC0) >> 6));
                    int b3 = ReadByte();
                    values[1] = SignExtend7Bit(((b2 & 0x3F) << 1) | (b3 < 0 ? 0 : (b3 & 0x80) >> 7));
                    values[2] = (b3 < 0) ? 0 : SignExtend7Bit(b3 & 0x7F);
                    break;
                case 3:
                    for (int i = 0; i < 3; i++)
                    {
                        switch ((leadByte >> (i * 2)) & 0x03)
                        {
                            case 0:
                                int bb = ReadByte();
                                values[i] = (bb < 0) ? 0 : SignExtend8Bit(bb);
                                break;
                            case 1:
                                int e1 = ReadByte();
                                int e2 = ReadByte();
                                if (e1 < 0 || e2 < 0) { values[i] = 0; break; }
                                values[i] = SignExtend16Bit(e1 | (e2 << 8));
                                break;
                            case 2:
                                int c1 = ReadByte();
                                int c2 = ReadByte();
                                int c3 = ReadByte();
                                if (c1 < 0 || c2 < 0 || c3 < 0) { values[i] = 0; break; }
                                values[i] = SignExtend24Bit(c1 | (c2 << 8) | (c3 << 16));
                                break;
                            case 3:
                                int d1 = ReadByte();
                                int d2 = ReadByte();
                                int d3 = ReadByte();
                                int d4 = ReadByte();
                                if (d1 < 0 || d2 < 0 || d3 < 0 || d4 < 0) { values[i] = 0; break; }
                                values[i] = d1 | (d2 << 8) | (d3 << 16) | (d4 << 24);
                                break;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// With a single value there is no header byte, only one signed varint. Otherwise a header
        /// byte flags which values are present, with the least significant bit for the first value.
        /// Unflagged values are zero and consume no bytes.
        /// </summary>
        private void ReadTag8_8SVB(long[] values, int count)
        {
            if (count == 1)
            {
                values[0] = ReadSignedVB();
                return;
            }
            // The header is read once and bits above count are ignored. For example, count 3 with
            // header 0x05 reads values 0 and 2 and leaves value 1 at zero.
            int header = ReadByte();
            for (int i = 0; i < Math.Min(count, 8); i++)
            {
                if ((header & (0x01 << i)) != 0)
                    values[i] = ReadSignedVB();
                else
                    values[i] = 0;
            }
        }

        #endregion

        #region 符号扩展

        /// <summary>
        /// Each helper treats the low n bits as two's complement and fills the higher bits with
        /// ones when the top bit is set. For example, SignExtend4Bit(0xE) is −2 and
        /// SignExtend8Bit(0x7F) is 127.
        /// </summary>
        private static long SignExtend2Bit(int value) => (value & 0x02) != 0 ? value | ~0x03 : value & 0x03;
        private static long SignExtend4Bit(int value) => (value & 0x08) != 0 ? value | ~0x0F : value & 0x0F;
        private static long SignExtend5Bit(int value) => (value & 0x10) != 0 ? value | ~0x1F : value & 0x1F;
        private static long SignExtend6Bit(int value) => (value & 0x20) != 0 ? value | ~0x3F : value & 0x3F;
        private static long SignExtend7Bit(int value) => (value & 0x40) != 0 ? value | ~0x7F : value & 0x7F;
        private static long SignExtend8Bit(int value) => (value & 0x80) != 0 ? value | ~0xFF : value & 0xFF;
        private static long SignExtend14Bit(int value) => (value & 0x2000) != 0 ? value | ~0x3FFF : value & 0x3FFF;
        private static long SignExtend16Bit(int value) => (value & 0x8000) != 0 ? value | ~0xFFFF : value & 0xFFFF;
        private static long SignExtend24Bit(int value) => (value & 0x800000) != 0 ? value | ~0xFFFFFF : value & 0xFFFFFF;

        #endregion

        #region 数据帧访问

        /// <summary>
        /// Builds one output frame from a committed main-frame slot plus the latest S and G values,
        /// fills the typed properties, runs the attitude filter when needed, and appends the frame.
        /// Time is the raw time divided by 1000 and truncated, so 1234567 becomes 1234.
        /// </summary>
        private void CreateFrameFromCurrent(long[] frameData)
        {
            BlackBoxFrame frame = new BlackBoxFrame();
            long[] data = frameData;

            if (data.Length > _iterationFieldIndex)
            {
                frame.Iteration = (int)data[_iterationFieldIndex];
            }

            if (data.Length > _timeFieldIndex)
            {
                long rawTimeUs = data[_timeFieldIndex];
                frame.RawTime = rawTimeUs;
                frame.Time = (int)(rawTimeUs / 1000);
            }

            for (int i = 0; i < _iFieldNames.Count && i < data.Length; i++)
            {
                frame.RawValues[_iFieldNames[i]] = data[i];
            }

            // S values overwrite any main-frame entry with the same name.
            for (int i = 0; i < _sFieldNames.Count && i < _sCurrentFrame.Length; i++)
                frame.RawValues[_sFieldNames[i]] = _sCurrentFrame[i];

            // G 帧的 "time" 不覆盖主帧的 time
            for (int i = 0; i < _gFieldNames.Count && i < _gCurrentFrame.Length; i++)
                frame.RawValues.TryAdd(_gFieldNames[i], _gCurrentFrame[i]);

            // Must run before the filter, because it sets the gyro, accelerometer and GPS values
            // that the filter reads and it decides _hasAttitudeField.
            ParseCommonFields(frame, data);

            if (!_hasAttitudeField)
            {
                // _frames.Count is the index this frame will take once it is added.
                RunMahonyAttitude(_frames.Count, frame);
            }

            _frames.Add(frame);
        }

        private void ParseCommonFields(BlackBoxFrame frame, long[] current)
        {
            // 1. RC指令
            if (_iFieldIndexMap.TryGetValue("rcCommand[0]", out int rcRollIdx) && rcRollIdx < current.Length)
                frame.RcRoll = (int)(current[rcRollIdx] + 1500);
            if (_iFieldIndexMap.TryGetValue("rcCommand[1]", out int rcPitchIdx) && rcPitchIdx < current.Length)
                frame.RcPitch = (int)(current[rcPitchIdx] + 1500);
            if (_iFieldIndexMap.TryGetValue("rcCommand[2]", out int rcYawIdx) && rcYawIdx < current.Length)
                frame.RcYaw = (int)(current[rcYawIdx] + 1500);
            if (_iFieldIndexMap.TryGetValue("rcCommand[3]", out int rcThrIdx) && rcThrIdx < current.Length)
            {
                int thr = (int)current[rcThrIdx];
                frame.Throttle = thr;
                frame.RcThrottle = thr;
            }

            // 2. 陀螺仪
            if (_iFieldIndexMap.TryGetValue("gyroADC[0]", out int gyroXIdx) && gyroXIdx < current.Length)
            {
                frame.GyroX = (float)(current[gyroXIdx] / 16.4);
                frame.RollRate = current[gyroXIdx] / 16.4f;
            }
            if (_iFieldIndexMap.TryGetValue("gyroADC[1]", out int gyroYIdx) && gyroYIdx < current.Length)
            {
                frame.GyroY = (float)(current[gyroYIdx] / 16.4);
                frame.PitchRate = current[gyroYIdx] / 16.4f;
            }
            if (_iFieldIndexMap.TryGetValue("gyroADC[2]", out int gyroZIdx) && gyroZIdx < current.Length)
            {
                frame.GyroZ = (float)(current[gyroZIdx] / 16.4);
                frame.YawRate = current[gyroZIdx] / 16.4f;
            }

            // 3. 姿态角
            bool hasQuat0 = _iFieldIndexMap.ContainsKey("imuQuaternion[0]");
            bool hasQuat1 = _iFieldIndexMap.ContainsKey("imuQuaternion[1]");
            bool hasQuat2 = _iFieldIndexMap.ContainsKey("imuQuaternion[2]");
            bool hasAttitude0 = _iFieldIndexMap.ContainsKey("attitude[0]");
            bool hasAttitude1 = _iFieldIndexMap.ContainsKey("attitude[1]");
            bool hasAttitude2 = _iFieldIndexMap.ContainsKey("attitude[2]");
            bool hasQuatFields = hasQuat0 || hasQuat1 || hasQuat2;
            bool hasAttitudeFields = hasAttitude0 || hasAttitude1 || hasAttitude2;
            // Recomputed for every frame from the name map. The map is fixed for a file, so the
            // result is the same for every frame of it.
            _hasAttitudeField = hasQuatFields || hasAttitudeFields;

            // The fields hold x, y and z scaled by 32767, and w is rebuilt to make a unit
            // quaternion. For example, x = y = z = 0 gives w = 1. If the three parts together
            // exceed unit length, they are normalised and w is set to 0.
            if (hasQuatFields)
            {
                double qw = 0, qx = 0, qy = 0, qz = 0;
                if (_iFieldIndexMap.TryGetValue("imuQuaternion[0]", out int q0Idx) && q0Idx < current.Length)
                    qx = current[q0Idx] / 32767.0;
                if (_iFieldIndexMap.TryGetValue("imuQuaternion[1]", out int q1Idx) && q1Idx < current.Length)
                    qy = current[q1Idx] / 32767.0;
                if (_iFieldIndexMap.TryGetValue("imuQuaternion[2]", out int q2Idx) && q2Idx < current.Length)
                    qz = current[q2Idx] / 32767.0;
                
                double norm = qw*qw + qx*qx + qy*qy + qz*qz;
                if (norm < 1.0) {
                    qw = Math.Sqrt(1.0 - norm);
                } else {
                    norm = Math.Sqrt(norm);
                    qx /= norm;
                    qy /= norm;
                    qz /= norm;
                    qw = 0;
                }

                double qxx = qx * qx, qxy = qx * qy, qxz = qx * qz, qxw = qw * qx;
                double qyy = qy * qy, qyz = qy * qz, qyw = qy * qw, qzz = qz * qz;
                double qzw = qz * qw;

                // Converts the quaternion to Euler angles. Yaw is negated and shifted into [0,
                // 2π), and all three are then multiplied by 572.9577951308232, so π/2 becomes 900.
                double roll = Math.Atan2(2.0 * (qxw + qyz), 1.0 - 2.0 * (qxx + qyy));
                double pitch = Math.PI / 2.0 - Math.Acos(2.0 * (qyw - qxz));
                double yaw = -Math.Atan2(2.0 * (qzw + qxy), 1.0 - 2.0 * (qyy + qzz));
                if (yaw < 0) yaw += 2.0 * Math.PI;

                frame.Roll = (float)(roll * 572.9577951308232);
                frame.Pitch = (float)(pitch * 572.9577951308232);
                frame.Yaw = (float)(yaw * 572.9577951308232);

                // Wraps yaw into [−1800, 1800), so 2700 becomes −900.
                frame.Yaw = frame.Yaw % 3600;
                if (frame.Yaw >= 1800) frame.Yaw -= 3600;
                else if (frame.Yaw < -1800) frame.Yaw += 3600;
            }
            else if (hasAttitudeFields)
            {
                // Attitude fields are divided by 10, so 453 becomes 45.3. Yaw then gets the same
                // wrapping as in the quaternion branch.
                if (_iFieldIndexMap.TryGetValue("attitude[0]", out int att0Idx) && att0Idx < current.Length)
                    frame.Roll = current[att0Idx] / 10.0f;
                if (_iFieldIndexMap.TryGetValue("attitude[1]", out int att1Idx) && att1Idx < current.Length)
                    frame.Pitch = current[att1Idx] / 10.0f;
                if (_iFieldIndexMap.TryGetValue("attitude[2]", out int att2Idx) && att2Idx < current.Length)
                {
                    frame.Yaw = current[att2Idx] / 10.0f;
                    frame.Yaw = frame.Yaw % 3600;
                    if (frame.Yaw >= 1800) frame.Yaw -= 3600;
                    else if (frame.Yaw < -1800) frame.Yaw += 3600;
                }
            }

            // 4. 加速度
            if (_iFieldIndexMap.TryGetValue("accSmooth[0]", out int accXIdx) && accXIdx < current.Length)
                frame.AccX = current[accXIdx] / 2048.0f;
            if (_iFieldIndexMap.TryGetValue("accSmooth[1]", out int accYIdx) && accYIdx < current.Length)
                frame.AccY = current[accYIdx] / 2048.0f;
            if (_iFieldIndexMap.TryGetValue("accSmooth[2]", out int accZIdx) && accZIdx < current.Length)
                frame.AccZ = current[accZIdx] / 2048.0f;

            // 5. 电机
            for (int i = 0; i < 4; i++)
            {
                // Only motor[0] to motor[3] are copied, into Motor1 to Motor4.
                string key = $"motor[{i}]";
                if (_iFieldIndexMap.TryGetValue(key, out int motorIndex) && motorIndex < current.Length)
                {
                    int val = (int)current[motorIndex];
                    switch (i)
                    {
                        case 0: frame.Motor1 = val; break;
                        case 1: frame.Motor2 = val; break;
                        case 2: frame.Motor3 = val; break;
                        case 3: frame.Motor4 = val; break;
                    }
                }
            }

            // 6. 电池
            if (_iFieldIndexMap.TryGetValue("vbatLatest", out int vbatIdx) && vbatIdx < current.Length)
                frame.Voltage = current[vbatIdx] / 100.0f;
            if (_iFieldIndexMap.TryGetValue("amperageLatest", out int ampIdx) && ampIdx < current.Length)
                frame.Current = current[ampIdx] / 100.0f;

            // 7. GPS
            if (_gFieldIndexMap.TryGetValue("GPS_speed", out int speedIdx) && speedIdx < _gCurrentFrame.Length)
                frame.GPSSpeed = (int)_gCurrentFrame[speedIdx];
            if (_gFieldIndexMap.TryGetValue("GPS_altitude", out int altIdx) && altIdx < _gCurrentFrame.Length)
                frame.GPSAlt = (int)_gCurrentFrame[altIdx];
            if (_gFieldIndexMap.TryGetValue("GPS_numSat", out int satIdx) && satIdx < _gCurrentFrame.Length)
                frame.GPSNumSats = (int)_gCurrentFrame[satIdx];
            if (_gFieldIndexMap.TryGetValue("GPS_coord[0]", out int latIdx) && latIdx < _gCurrentFrame.Length)
                frame.GPSLat = _gCurrentFrame[latIdx] / 10000000.0;
            if (_gFieldIndexMap.TryGetValue("GPS_coord[1]", out int lonIdx) && lonIdx < _gCurrentFrame.Length)
                frame.GPSLon = _gCurrentFrame[lonIdx] / 10000000.0;
            // Ground course is divided by 10 with integer truncation, so 1234 becomes 123.
            if (_gFieldIndexMap.TryGetValue("GPS_ground_course", out int hdgIdx) && hdgIdx < _gCurrentFrame.Length)
                frame.GPSHeading = (int)(_gCurrentFrame[hdgIdx] / 10L);
        }

        #endregion

        #region Mahony 姿态估算

        /// <summary>
        /// Filter state carried from frame to frame within one file: the last RawTime used, the
        /// orientation quaternion, its rotation matrix (kept in step by UpdateRotationMatrix), and
        /// the integral terms added to the gyro rates.
        /// </summary>
        private double _mahonyTime;
        private double _mahonyQw, _mahonyQx, _mahonyQy, _mahonyQz;
        private double _r00, _r01, _r02, _r10, _r11, _r12, _r20, _r21, _r22;
        private double _mahonyIntEx, _mahonyIntEy, _mahonyIntEz;
        /// <summary>
        /// Proportional gain that MahonyUpdate applies to the error vector before adding it to the
        /// gyro rates.
        /// </summary>
        private const double MAHRONY_KP = 0.25;
        private const double MAHRONY_KI = 0.0;
        private const double SPIN_RATE_LIMIT_RAD = 0.3490658503988659;

        /// <summary>
        /// Sets identity orientation and zero time, so the first usable frame seeds the quaternion
        /// from the accelerometer. It also clears the stored GPS heading and speed.
        /// </summary>
        private void ResetMahonyState()
        {
            _mahonyTime = 0;
            _mahonyQw = 1.0;
            _mahonyQx = _mahonyQy = _mahonyQz = 0.0;
            _mahonyIntEx = _mahonyIntEy = _mahonyIntEz = 0.0;
            _r00 = _r11 = _r22 = 1.0;
            _r01 = _r02 = _r10 = _r12 = _r20 = _r21 = 0.0;
            _prevGpsHeading = 0.0;
            _prevGpsSpeed = 0.0;
        }

        /// <summary>
        /// Sets the orientation from gravity alone: roll from ay and az, pitch from ax, and yaw 0,
        /// combined into a normalised quaternion. An accelerometer reading of (0, 0, 1) gives the
        /// identity quaternion.
        /// </summary>
        private void InitializeQuaternionFromAcc(float ax, float ay, float az)
        {
            double roll = Math.Atan2(ay, az);
            double pitch = Math.Atan2(-ax, Math.Sqrt(ay * ay + az * az));
            double yaw = 0;

            double cr = Math.Cos(roll / 2), sr = Math.Sin(roll / 2);
            double cp = Math.Cos(pitch / 2), sp = Math.Sin(pitch / 2);
            double cy = Math.Cos(yaw / 2), sy = Math.Sin(yaw / 2);

            _mahonyQw = cr * cp * cy + sr * sp * sy;
            _mahonyQx = sr * cp * cy - cr * sp * sy;
            _mahonyQy = cr * sp * cy + sr * cp * sy;
            _mahonyQz = cr * cp * sy - sr * sp * cy;

            double mag = Math.Sqrt(_mahonyQw * _mahonyQw + _mahonyQx * _mahonyQx + _mahonyQy * _mahonyQy + _mahonyQz * _mahonyQz);
            if (mag > 0)
            {
                _mahonyQw /= mag;
                _mahonyQx /= mag;
                _mahonyQy /= mag;
                _mahonyQz /= mag;
            }

            UpdateRotationMatrix();
        }

        /// <summary>
        /// Converts the unit quaternion into a 3×3 rotation matrix. MahonyUpdate reads the
        /// estimated gravity axis from the bottom row and the heading from _r10 and _r00.
        /// </summary>
        private void UpdateRotationMatrix()
        {
            double qw = _mahonyQw, qx = _mahonyQx, qy = _mahonyQy, qz = _mahonyQz;

            _r00 = 1.0 - 2.0 * (qy * qy + qz * qz);
            _r01 = 2.0 * (qx * qy - qw * qz);
            _r02 = 2.0 * (qx * qz + qw * qy);

            _r10 = 2.0 * (qx * qy + qw * qz);
            _r11 = 1.0 - 2.0 * (qx * qx + qz * qz);
            _r12 = 2.0 * (qy * qz - qw * qx);

            _r20 = 2.0 * (qx * qz - qw * qy);
            _r21 = 2.0 * (qy * qz + qw * qx);
            _r22 = 1.0 - 2.0 * (qx * qx + qy * qy);
        }

        /// <summary>
        /// Roll and pitch come straight from this frame's accelerometer vector, not from the filter
        /// quaternion, and are clamped to ±1800 and ±900 after scaling. With an accelerometer
        /// magnitude of 0.01 or less, both are 0. Yaw comes from the GPS course when one exists and
        /// speed exceeds 100, and from the quaternion otherwise. Heading0 to Heading2 receive the
        /// three angles in radians.
        /// </summary>
        private void UpdateEulerAngles(BlackBoxFrame frame)
        {
            double ax = frame.AccX, ay = frame.AccY, az = frame.AccZ;
            double accMag = Math.Sqrt(ax * ax + ay * ay + az * az);

            double roll = 0, pitch = 0;
            if (accMag > 0.01)
            {
                double sinphi = ay / accMag;
                double cosphi = az / accMag;
                double singam = -ax / accMag;

                roll = Math.Atan2(sinphi, cosphi);
                pitch = Math.Atan2(singam, Math.Sqrt(sinphi * sinphi + cosphi * cosphi));
            }

            frame.Roll = (float)Math.Max(-1800, Math.Min(1800, roll * 572.9577951308232));
            frame.Pitch = (float)Math.Max(-900, Math.Min(900, pitch * 572.9577951308232));

            double yaw = 0;

            double? gpsHeading = ComputeGpsHeadingRad(frame);

            if (gpsHeading.HasValue && frame.GPSSpeed > 100)
            {
                yaw = gpsHeading.Value;
            }
            else
            {
                double qw = _mahonyQw, qx = _mahonyQx, qy = _mahonyQy, qz = _mahonyQz;
                yaw = -Math.Atan2(2.0 * (qw * qz + qx * qy), 1.0 - 2.0 * (qy * qy + qz * qz));
            }

            frame.Yaw = (float)(yaw * 572.9577951308232);

            frame.Yaw = frame.Yaw % 3600;
            if (frame.Yaw >= 1800) frame.Yaw -= 3600;
            else if (frame.Yaw < -1800) frame.Yaw += 3600;

            frame.Heading0 = roll;
            frame.Heading1 = pitch;
            frame.Heading2 = yaw;
        }

        /// <summary>
        /// Returns null below speed 50 or when the heading is exactly 0; both callers also require
        /// a speed above 100. The conversion treats GPSHeading as degrees, so 90 gives
        /// π/2.
        /// </summary>
        private double? ComputeGpsHeadingRad(BlackBoxFrame frame)
        {
            if (frame.GPSSpeed < 50 || frame.GPSHeading == 0)
                return null;

            return (frame.GPSHeading * Math.PI) / 180.0;
        }

        /// <summary>
        /// Advances the quaternion by dt seconds. Gyro values are multiplied by π/180, and the
        /// scaled error between the measured and estimated gravity directions is added to the
        /// rates. When GPS heading is usable, the wrapped heading difference is also added along
        /// the matrix's third column. After integration, the quaternion is turned about z by a
        /// fifth of that heading error, then renormalised, and the matrix is rebuilt. An
        /// accelerometer magnitude below 0.01 leaves the state unchanged.
        /// </summary>
        private void MahonyUpdate(BlackBoxFrame frame, double dt)
        {
            double gx = frame.GyroX * (Math.PI / 180.0);
            double gy = frame.GyroY * (Math.PI / 180.0);
            double gz = frame.GyroZ * (Math.PI / 180.0);

            double ax = frame.AccX;
            double ay = frame.AccY;
            double az = frame.AccZ;

            double accMag = Math.Sqrt(ax * ax + ay * ay + az * az);
            if (accMag < 0.01) return;

            ax /= accMag;
            ay /= accMag;
            az /= accMag;

            double innovation = 0;

            double? gpsHeading = ComputeGpsHeadingRad(frame);
            bool useGps = gpsHeading.HasValue && frame.GPSSpeed > 100;

            if (useGps)
            {
                double estHeading = Math.Atan2(_r10, _r00);
                double innovationRad = gpsHeading.Value - estHeading;
                while (innovationRad > Math.PI) innovationRad -= 2 * Math.PI;
                while (innovationRad < -Math.PI) innovationRad += 2 * Math.PI;
                innovation = innovationRad;
            }

            // Cross product of measured gravity with the estimated gravity direction (_r20, _r21,
            // _r22). It is zero when the two agree.
            double evx = ay * _r22 - az * _r21;
            double evy = az * _r20 - ax * _r22;
            double evz = ax * _r21 - ay * _r20;

            if (useGps)
            {
                evx += _r02 * innovation;
                evy += _r12 * innovation;
                evz += _r22 * innovation;
            }

            double kp = MAHRONY_KP;
            gx += kp * evx + _mahonyIntEx;
            gy += kp * evy + _mahonyIntEy;
            gz += kp * evz + _mahonyIntEz;

            // The quaternion derivative 0.5·q⊗ω is integrated in a single Euler step of dt.
            double halfDt = 0.5 * dt;
            double qw = _mahonyQw, qx = _mahonyQx, qy = _mahonyQy, qz = _mahonyQz;

            double dqw = (-qx * gx - qy * gy - qz * gz) * halfDt;
            double dqx = (qw * gx + qy * gz - qz * gy) * halfDt;
            double dqy = (qw * gy - qx * gz + qz * gx) * halfDt;
            double dqz = (qw * gz + qx * gy - qy * gx) * halfDt;

            _mahonyQw += dqw;
            _mahonyQx += dqx;
            _mahonyQy += dqy;
            _mahonyQz += dqz;

            if (useGps)
            {
                double curHeading = Math.Atan2(_r10, _r00);
                double headingErr = gpsHeading.Value - curHeading;
                while (headingErr > Math.PI) headingErr -= 2 * Math.PI;
                while (headingErr < -Math.PI) headingErr += 2 * Math.PI;

                // Half-angle of the correction. With a heading error of 0.5 rad the turn is 0.1
                // rad, so halfCorr is 0.05.
                double gpsGain = 0.2;
                double halfCorr = headingErr * gpsGain * 0.5;
                double cp = Math.Cos(halfCorr), sp = Math.Sin(halfCorr);

                double pqw = cp * _mahonyQw - sp * _mahonyQz;
                double pqx = cp * _mahonyQx + sp * _mahonyQy;
                double pqy = cp * _mahonyQy - sp * _mahonyQx;
                double pqz = cp * _mahonyQz + sp * _mahonyQw;

                _mahonyQw = pqw;
                _mahonyQx = pqx;
                _mahonyQy = pqy;
                _mahonyQz = pqz;
            }

            double mag = Math.Sqrt(_mahonyQw * _mahonyQw + _mahonyQx * _mahonyQx + _mahonyQy * _mahonyQy + _mahonyQz * _mahonyQz);
            if (mag > 0)
            {
                _mahonyQw /= mag;
                _mahonyQx /= mag;
                _mahonyQy /= mag;
                _mahonyQz /= mag;
            }

            UpdateRotationMatrix();
        }

        private double _prevGpsHeading;
        private double _prevGpsSpeed;

        /// <summary>
        /// Runs only for frames where some gyro or accelerometer component exceeds 0.01. dt is the
        /// RawTime step divided by 1000000 and capped at 0.05, so RawTimes 1000000 and 1002000 give
        /// 0.002. On the first usable frame, or when time does not advance, dt is 0: the quaternion
        /// is re-seeded from the accelerometer when possible, and only the angles are updated.
        /// </summary>
        private void RunMahonyAttitude(int frameIndex, BlackBoxFrame frame)
        {
            bool gyroNonZero = Math.Abs(frame.GyroX) > 0.01f || Math.Abs(frame.GyroY) > 0.01f || Math.Abs(frame.GyroZ) > 0.01f;
            bool accNonZero = Math.Abs(frame.AccX) > 0.01f || Math.Abs(frame.AccY) > 0.01f || Math.Abs(frame.AccZ) > 0.01f;

            if (!gyroNonZero && !accNonZero)
            {
                return;
            }

            double dt;
            if (_mahonyTime > 0 && frame.RawTime > _mahonyTime)
            {
                dt = (frame.RawTime - _mahonyTime) / 1000000.0;
                dt = Math.Max(0, Math.Min(dt, 0.05));
            }
            else
            {
                dt = 0;
                if (accNonZero)
                {
                    InitializeQuaternionFromAcc(frame.AccX, frame.AccY, frame.AccZ);
                }
            }

            _mahonyTime = frame.RawTime;

            if (dt > 0)
            {
                MahonyUpdate(frame, dt);
            }

            UpdateEulerAngles(frame);
        }

        #endregion

        #region 低级读取方法

        /// <summary>
        /// Returns −1 and sets _eof at the end of data. Unlike ReadChar, it leaves the cursor in
        /// place.
        /// </summary>
        private int PeekChar()
        {
            if (_pos >= _end) { _eof = true; return -1; }
            return _data[_pos];
        }

        private int ReadChar()
        {
            if (_pos >= _end) { _eof = true; return -1; }
            return _data[_pos++];
        }

        /// <summary>
        /// Returns 0–255, or −1 with _eof set once the data is exhausted. Most tag readers check
        /// for −1 and substitute zeros.
        /// </summary>
        private int ReadByte()
        {
            if (_pos >= _end) { _eof = true; return -1; }
            return _data[_pos++];
        }

        /// <summary>
        /// Base-128 varint with the lowest 7-bit group first; a byte below 128 ends the number. At
        /// most five bytes are read. A longer run, or the end of data, returns 0, and the bytes
        /// already read stay consumed. For example, 0xAC 0x02 gives 44 + 2·128 = 300.
        /// </summary>
        private ulong ReadUnsignedVB()
        {
            ulong value = 0;
            int shift = 0;
            for (int i = 0; i < 5; i++)
            {
                int b = ReadByte();
                if (b < 0) return 0;
                value |= ((uint)b & 0x7FUL) << shift;
                if (b < 128) return value;
                shift += 7;
            }
            return 0;
        }

        /// <summary>
        /// Zigzag decoding of the unsigned varint: even values map to non-negative numbers and odd
        /// values to negative ones. 0, 1, 2, 3 become 0, −1, 1, −2.
        /// </summary>
        private long ReadSignedVB()
        {
            ulong v = ReadUnsignedVB();
            return (long)(v >> 1) ^ -((long)(v & 1));
        }

        /// <summary>
        /// Reads four little-endian bytes as an unsigned 32-bit value, so the result lies between 0
        /// and 4294967295. With fewer than four bytes left, it returns 0 without consuming any.
        /// </summary>
        private long ReadSignedInt32()
        {
            if (_pos + 4 > _end) { _eof = true; return 0; }
            byte b0 = _data[_pos++];
            byte b1 = _data[_pos++];
            byte b2 = _data[_pos++];
            byte b3 = _data[_pos++];
            return (long)(uint)(b0 | (b1 << 8) | (b2 << 16) | (b3 << 24));
        }

        /// <summary>
        /// Advances to, but not past, the next byte that is I, P, H, S, E or a newline.
        /// ParseLogData then reads that byte as a possible marker.
        /// </summary>
        private void SkipToNextFrame()
        {
            while (_pos < _end)
            {
                int b = _data[_pos];
                if (b == 'I' || b == 'P' || b == 'H' || b == 'S' || b == 'E' || b == '\n' || b < 0)
                    break;
                _pos++;
            }
        }

        /// <summary>
        /// Consumes everything through the next newline, or up to the end when there is no newline.
        /// </summary>
        private void SkipToNextLine()
        {
            while (_pos < _end && _data[_pos] != '\n') _pos++;
            if (_pos < _end) _pos++;
        }

        /// <summary>
        /// Clamped to the end, so a short payload cannot move the cursor beyond the data.
        /// </summary>
        private void SkipBytes(int count) => _pos = Math.Min(_pos + count, _end);

        /// <summary>
        /// Stops early at a zero, CR or LF byte, and also at the array end, so a length that
        /// overruns the data is tolerated.
        /// </summary>
        private static string AsciiToString(byte[] data, int offset, int length)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = offset; i < offset + length && i < data.Length; i++)
            {
                if (data[i] == 0 || data[i] == '\n' || data[i] == '\r') break;
                sb.Append((char)data[i]);
            }
            return sb.ToString();
        }

        #endregion
    }
}

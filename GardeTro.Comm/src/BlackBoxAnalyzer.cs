/*
 * Loads a flight-recorder log from a CSV, text or binary file into one frame list. It then derives
 * statistics, a summary and per-frame computed fields, and replays the frames on a background task
 * while raising events. LoadFileAsync chooses a parser by extension or by sniffing the content,
 * and copies that parser's frames and markers into _frames and _eventMarkers. It then calculates
 * statistics, the summary and computed fields in that order before resetting playback and raising
 * DataLoaded and StatisticsCalculated. The playback and seek methods all move the shared
 * _currentFrameIndex and report through FrameUpdated and PlaybackProgressChanged. The two export
 * methods write the frames' RawValues as CSV, and the raw export adds the binary parser's header
 * metadata and the computed columns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace GardeTro.Comm
{
    /// <summary>
    /// Holds one loaded log at a time. Every load path clears _frames and _eventMarkers before
    /// parsing, so the lists hold either the newest file's data or nothing.
    /// </summary>
    public class BlackBoxAnalyzer : IDisposable
    {
        #region 私有字段

        /// <summary>
        /// Text parser for CSV and plain logs. Its Frames list is compared by reference against
        /// _frames[0] in FramesFromTextParser to decide which statistics routine runs.
        /// </summary>
        private readonly BlackBoxParser _parser = new();
        /// <summary>
        /// Binary parser for .bbl/.bfl data. Its HeaderMetadata and IFieldNames are read by the
        /// summary and both exports whichever parser produced the current frames.
        /// </summary>
        private readonly BlackBoxBinaryParser _binaryParser = new();
        /// <summary>
        /// The one frame list that playback, seeking, export and statistics read. It is filled by
        /// AddRange from a parser's list or by GenerateMockData.
        /// </summary>
        private readonly List<BlackBoxFrame> _frames = new();
        /// <summary>
        /// Markers whose Time is in seconds. AddEventMarker re-sorts the list by Time after each
        /// insert.
        /// </summary>
        private readonly List<EventMarker> _eventMarkers = new();

        /// <summary>
        /// Play sets Playing, Pause sets Paused, and Stop or running off the last frame sets
        /// Stopped. The playback loop re-reads this field before and after every delay to decide
        /// whether to continue.
        /// </summary>
        private PlaybackState _playbackState = PlaybackState.Stopped;
        /// <summary>
        /// Ranges from 0 to _frames.Count. The value Count is reached only when playback runs past
        /// the last frame, which is why CurrentFrame, CurrentTime and ProgressPercent guard it.
        /// </summary>
        private int _currentFrameIndex = 0;
        /// <summary>
        /// Replaced on every Play. Pause and Stop cancel it so that a pending Task.Delay in the
        /// playback loop ends at once.
        /// </summary>
        private CancellationTokenSource? _playbackCts;
        private Task? _playbackTask;
        private long _playbackStartTime = 0;
        private long _playbackEndTime = 0;

        /// <summary>
        /// Replaced as a whole on each load, Clear or recalculation, and never left null, so the
        /// Statistics and Summary properties can be read at any time.
        /// </summary>
        private BlackBoxStatistics _statistics = new();
        private BlackBoxSummary _summary = new();

        #endregion

        #region 公共属性

        /// <summary>
        /// 播放速度倍率 (1.0 = 实时)
        /// </summary>
        public double PlaybackSpeed { get; set; } = 10.0;

        /// <summary>
        /// 播放间隔（毫秒）
        /// </summary>
        public int PlaybackIntervalMs { get; set; } = 50;

        /// <summary>
        /// 是否已加载数据
        /// </summary>
        public bool IsLoaded => _frames.Count > 0;

        /// <summary>当前帧来自文本解析器（而非上一个文件留在解析器中的帧）</summary>
        private bool FramesFromTextParser => _parser.FrameCount > 0 && _frames.Count > 0 && _parser.Frames[0] == _frames[0];

        /// <summary>
        /// 帧总数
        /// </summary>
        public int FrameCount => _frames.Count;

        /// <summary>
        /// 当前播放状态
        /// </summary>
        public PlaybackState PlaybackState => _playbackState;

        /// <summary>
        /// 当前帧索引
        /// </summary>
        public int CurrentFrameIndex => _currentFrameIndex;

        /// <summary>
        /// 当前帧
        /// </summary>
        public BlackBoxFrame? CurrentFrame
        {
            // Returns null when no frames are loaded or when finished playback has left the index
            // at _frames.Count.
            get
            {
                if (_frames.Count <= _currentFrameIndex) return null;
                return _frames[_currentFrameIndex];
            }
        }

        /// <summary>
        /// 当前进度百分比 (0-100)
        /// </summary>
        public double ProgressPercent
        {
            get
            {
                // With 200 frames, index 49 gives (49 + 1) / 200 * 100 = 25%. Index 0 gives 0.5%
                // rather than 0, because the frame being shown counts as done.
                if (_frames.Count == 0) return 0;
                // Finished playback leaves the index equal to Count with state Stopped, which
                // reports 100. The check at the Count index below gives the same 100 in any other
                // state.
                if (_playbackState == PlaybackState.Stopped && _currentFrameIndex >= _frames.Count) return 100;
                if (_currentFrameIndex >= 0 && _currentFrameIndex < _frames.Count)
                    return (_currentFrameIndex + 1) / (double)_frames.Count * 100;
                if (_currentFrameIndex == _frames.Count) return 100;
                return 0;
            }
        }

        /// <summary>
        /// 统计信息
        /// </summary>
        public BlackBoxStatistics Statistics => _statistics;

        /// <summary>
        /// 摘要信息
        /// </summary>
        public BlackBoxSummary Summary => _summary;

        /// <summary>
        /// 所有帧
        /// </summary>
        public IReadOnlyList<BlackBoxFrame> Frames => _frames;

        /// <summary>
        /// 所有事件标记
        /// </summary>
        public IReadOnlyList<EventMarker> EventMarkers => _eventMarkers;

        /// <summary>
        /// 总时长（秒）
        /// </summary>
        public double TotalDuration
        {
            get
            {
                if (_frames.Count <= 0) return 0;
                // Frame Time is in milliseconds. For example, a first frame at 1000 and a last
                // frame at 61000 give 60.0 seconds.
                return (_frames[_frames.Count - 1].Time - _frames[0].Time) / 1000.0;
            }
        }

        /// <summary>
        /// 首帧时间偏移（秒）
        /// </summary>
        public double TimeOffset
        {
            get
            {
                if (_frames.Count <= 0) return 0;
                // The absolute time of the first frame in seconds. CurrentTime subtracts it so
                // that the first frame reads as 0.
                return _frames[0].Time / 1000.0;
            }
        }

        /// <summary>
        /// 当前时间（秒，相对首帧）
        /// </summary>
        public double CurrentTime
        {
            get
            {
                if (_frames.Count <= _currentFrameIndex) return 0;
                // Example: with the first frame at 1000 ms and the current frame at 3500 ms, 3.5 -
                // 1.0 gives 2.5 seconds.
                return _frames[_currentFrameIndex].Time / 1000.0 - TimeOffset;
            }
        }

        #endregion

        #region 事件定义

        /// <summary>
        /// 播放进度更新事件
        /// </summary>
        public event EventHandler<PlaybackProgress>? PlaybackProgressChanged;

        /// <summary>
        /// 单帧数据更新事件
        /// </summary>
        public event EventHandler<BlackBoxFrame>? FrameUpdated;

        /// <summary>
        /// 统计信息计算完成事件
        /// </summary>
        public event EventHandler<BlackBoxStatistics>? StatisticsCalculated;

        /// <summary>
        /// 数据加载完成事件
        /// </summary>
        public event EventHandler<bool>? DataLoaded;

        /// <summary>
        /// 日志事件
        /// </summary>
        public event EventHandler<string>? LogReceived;

        #endregion

        #region 公共方法 - 数据加载

        // 构造函数中订阅事件
        public BlackBoxAnalyzer()
        {
            // The subscription is made once for the analyzer's lifetime. Binary-parser messages
            // then reach LogReceived with the same "[BlackBox]" prefix that OnLog adds to the
            // analyzer's own messages.
            _binaryParser.Log += BinaryParser_Log;
        }

        /// <summary>
        /// 事件处理
        /// </summary>
        private void BinaryParser_Log(string msg)
        {
            OnLog(msg);
        }

        /// <summary>
        /// 加载 Blackbox 文件
        /// </summary>
        /// <param name="filePath">文件路径</param>
        /// <returns>是否加载成功</returns>
        public async Task<bool> LoadFileAsync(string filePath)
        {
            // Any exception, such as a missing file or a parser throwing, is caught below. The
            // caught case logs the message, raises DataLoaded(false) and returns false.
            try
            {
                OnLog($"开始加载: {Path.GetFileName(filePath)}");

                // Cleared before parsing, so a failed or throwing load leaves the analyzer empty
                // rather than holding the previous file (and says so through DataLoaded).
                _frames.Clear();
                _eventMarkers.Clear();

                bool success;

                // 根据文件扩展名判断格式
                string ext = Path.GetExtension(filePath).ToLowerInvariant();
                // Dispatch on the lower-cased extension. .csv goes to the text CSV parser and
                // .bbl/.bfl to the binary parser. .log/.txt/.blackbox are sniffed for binary
                // content, and any other extension is treated as text, as CSV if it contains a
                // comma.
                if (ext == ".csv")
                {
                    // CSV 格式 - 文本解析
                    string content = await File.ReadAllTextAsync(filePath);
                    // Frames parsed here are not copied yet. _frames is still empty after this
                    // branch, so the copy after a successful parse picks them up.
                    success = _parser.ParseCsvContent(content);
                }
                else if (ext == ".bbl" || ext == ".bfl")
                {
                    // BBL/BFL 格式（Betaflight二进制）
                    success = await Task.Run(() => _binaryParser.ParseBinaryFile(filePath));
                    // The binary parse runs on the thread pool. Its frames and markers are copied
                    // here, and only on success, so the text-parser copy below is skipped whenever
                    // the binary list was non-empty.
                    if (success)
                    {
                        _frames.AddRange(_binaryParser.Frames);
                        _eventMarkers.AddRange(_binaryParser.EventMarkers);
                    }
                }
                else if (ext == ".log" || ext == ".txt" || ext == ".blackbox")
                {
                    // LOG/TXT/BLACKBOX 格式 - 可能是 BBL 或 CSV
                    byte[] firstBytes = await File.ReadAllBytesAsync(filePath);
                    // The whole file is read, but only the first 1000 bytes are inspected. Control
                    // bytes other than tab (9), LF (10) and CR (13) are counted as binary.
                    int binaryCount = 0;
                    foreach (byte b in firstBytes.Take(1000))
                    {
                        if (b < 32 && b != 10 && b != 13 && b != 9)
                            binaryCount++;
                    }

                    // Example: 51 such bytes among the first 1000 select the binary parser, while
                    // 50 or fewer fall through to the text parser. A file shorter than 1000 bytes
                    // has all of its bytes counted.
                    if (binaryCount > 50)
                    {
                        success = await Task.Run(() => _binaryParser.ParseBinaryFile(filePath));
                        if (success)
                        {
                            _frames.AddRange(_binaryParser.Frames);
                            _eventMarkers.AddRange(_binaryParser.EventMarkers);
                        }
                    }
                    else
                    {
                        // The text fallback parses from the path, not from the bytes already read.
                        success = _parser.ParseFile(filePath);
                    }
                }
                else
                {
                    // 自动检测：先读取文件头
                    string content = await File.ReadAllTextAsync(filePath);
                    // A single comma anywhere in the file is enough to choose the CSV parser.
                    if (content.Contains(',')) // 简单判断是否为 CSV
                    {
                        success = _parser.ParseCsvContent(content);
                    }
                    else
                    {
                        success = _parser.ParseFile(filePath);
                    }
                }

                // On success the order matters. Frames must be in _frames before statistics, the
                // summary and computed fields are built, and all three must exist before
                // DataLoaded and StatisticsCalculated fire.
                if (success)
                {
                    // 文本解析器的帧尚未复制到 _frames 时补充（二进制解析成功时已复制）
                    if (_frames.Count == 0)
                    {
                        // Runs only while _frames is still empty, which is the case after every
                        // text-parser branch. The binary branches have already filled the list
                        // when their parse returned frames.
                        _frames.AddRange(_parser.Frames);
                        _eventMarkers.AddRange(_parser.EventMarkers);
                    }
                    
                    // 使用已解析的数据计算统计信息，避免重复解析导致数据丢失
                    if (FramesFromTextParser)
                    {
                        // FramesFromTextParser holds only when _frames[0] is the same object as
                        // the text parser's first frame. The text parser's own statistics are
                        // therefore used for text loads, and frame-based statistics for binary
                        // loads.
                        _statistics = _parser.CalculateStatistics();
                    }
                    else
                    {
                        // 从帧中直接计算统计信息
                        _statistics = CalculateStatisticsFromFrames();
                    }
                    
                    // 从帧中生成摘要
                    _summary = GenerateSummaryFromFrames();
                    // Set to the number of copied frames, overriding whatever
                    // GenerateSummaryFromFrames stored.
                    _summary.TotalDataPoints = _frames.Count;

                    // 计算额外字段（gpsCartesianCoords, axisSum, rcCommands 等）
                    CalculateComputedFields();

                    // 重置播放状态
                    Stop();
                    // Stop has already reset the index and emitted FrameUpdated with the first
                    // frame plus a progress event. Listeners therefore see the first frame before
                    // DataLoaded(true) arrives.
                    _currentFrameIndex = 0;

                    // DataLoaded fires before StatisticsCalculated, so a DataLoaded handler
                    // reading Statistics already sees the new values.
                    OnDataLoaded(true);
                    OnStatisticsCalculated(_statistics);

                    OnLog($"加载完成: {_frames.Count} 帧, 最大速度: {_statistics.MaxSpeed:F1} m/s, 最大G力: {_statistics.MaxG:F1} G");
                    return true;
                }
                else
                {
                    // _frames and _eventMarkers were cleared before parsing, so a failed parse
                    // leaves IsLoaded false.
                    OnLog("解析文件失败");
                    OnDataLoaded(false);
                    return false;
                }
            }
            catch (Exception ex)
            {
                OnLog($"加载失败: {ex.Message}");
                OnDataLoaded(false);
                return false;
            }
        }

        /// <summary>
        /// 从字符串内容加载数据
        /// </summary>
        public bool LoadContent(string content, bool isCsv = false)
        {
            // Unlike LoadFileAsync, a failure or exception here returns false without raising
            // DataLoaded, and the cleared lists stay empty.
            try
            {
                _frames.Clear();
                _eventMarkers.Clear();

                bool success;
                // CSV is chosen when the caller says so or when the text contains the header
                // fragment "time (us)". Any other content goes to the plain-text parser.
                if (isCsv || content.Contains("time (us)"))
                {
                    success = _parser.ParseCsvContent(content);
                }
                else
                {
                    success = _parser.ParseContent(content);
                }

                if (success)
                {
                    // Both branches use the text parser, so its statistics and summary are always
                    // the ones used here.
                    _frames.AddRange(_parser.Frames);
                    _eventMarkers.AddRange(_parser.EventMarkers);
                    _statistics = _parser.CalculateStatistics();
                    _summary = _parser.GenerateSummary();
                    _summary.TotalDataPoints = _frames.Count;
                    
                    // 计算额外字段
                    CalculateComputedFields();
                    
                    // Only the index is reset. Playback state is left as it was, and no
                    // FrameUpdated is raised for the first frame.
                    _currentFrameIndex = 0;

                    OnDataLoaded(true);
                    OnStatisticsCalculated(_statistics);
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                OnLog($"加载内容失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 清除已加载的数据
        /// </summary>
        public void Clear()
        {
            // Stop runs while the old frames are still present, so it emits FrameUpdated with the
            // old first frame and a progress event before the list is emptied.
            Stop();
            _frames.Clear();
            _eventMarkers.Clear();
            _statistics = new BlackBoxStatistics();
            _summary = new BlackBoxSummary();
            _currentFrameIndex = 0;
            // Signals listeners that nothing is loaded any more.
            OnDataLoaded(false);
        }

        #endregion

        #region 模拟数据生成

        /// <summary>
        /// 生成模拟 Blackbox 数据（用于测试）
        /// </summary>
        /// <param name="durationSeconds">数据时长（秒）</param>
        /// <param name="sampleRate">采样率（Hz）</param>
        public void GenerateMockData(double durationSeconds = 60, int sampleRate = 100)
        {
            // Replaces any loaded data with a synthetic flight and raises the same DataLoaded and
            // StatisticsCalculated events as a file load.
            OnLog($"生成模拟数据: {durationSeconds}s @ {sampleRate}Hz");

            _frames.Clear();
            _eventMarkers.Clear();

            // Defaults give 60 s × 100 Hz = 6000 frames spaced 1000 / 100 = 10 ms apart. Frame
            // Time is cast to int, so fractional spacings are truncated per frame.
            int totalSamples = (int)(durationSeconds * sampleRate);
            double time = 0;
            double intervalMs = 1000.0 / sampleRate;

            // 模拟飞行器状态
            float roll = 0, pitch = 0, yaw = 0;
            float rollRate = 0, pitchRate = 0, yawRate = 0;
            int throttle = 1000;
            float volt = 22f;
            
            // 模拟位置和速度
            float velocityX = 0, velocityY = 0, velocityZ = 0;
            float positionX = 0, positionY = 0, positionZ = 0;

            // Unseeded, so the motor noise and accelerations differ on each call.
            var random = new Random();

            for (int i = 0; i < totalSamples; i++)
            {
                // Each frame records the state computed at the end of the previous iteration. The
                // first frame therefore has zero attitude, zero rates and throttle 1000.
                var frame = new BlackBoxFrame
                {
                    Time = (int)time,
                    Roll = roll,
                    Pitch = pitch,
                    Yaw = yaw,
                    RollRate = rollRate,
                    PitchRate = pitchRate,
                    YawRate = yawRate,
                    Motor1 = throttle + random.Next(-50, 50),
                    Motor2 = throttle + random.Next(-50, 50),
                    Motor3 = throttle + random.Next(-50, 50),
                    Motor4 = throttle + random.Next(-50, 50),
                    Throttle = throttle,
                    AccX = (float)(random.NextDouble() - 0.5) * 2,
                    AccY = (float)(random.NextDouble() - 0.5) * 2,
                    AccZ = (float)(9.8 + random.NextDouble() * 2),
                    VelocityX = velocityX,
                    VelocityY = velocityY,
                    VelocityZ = velocityZ,
                    PositionX = positionX,
                    PositionY = positionY,
                    PositionZ = positionZ,
                    Voltage = volt - (float)(time / 1000.0 / 60.0) * 3.0f, // 缓慢下降
                    Current = throttle / 100f
                };

                _frames.Add(frame);

                // 模拟飞行动态
                rollRate = (float)Math.Sin(time / 1000.0) * 400;
                pitchRate = (float)Math.Cos(time / 800.0) * 300;
                yawRate = (float)Math.Sin(time / 1200.0) * 200;

                roll += rollRate * (float)intervalMs / 1000;
                pitch += pitchRate * (float)intervalMs / 1000;
                yaw += yawRate * (float)intervalMs / 1000;

                // Throttle follows 1200 ± 400, so it ranges from 800 to 1600.
                throttle = 1200 + (int)(Math.Sin(time / 2000.0) * 400);
                
                // 模拟速度和位置
                velocityX = (float)Math.Sin(time / 3000.0) * 10;
                velocityY = (float)Math.Cos(time / 2500.0) * 8;
                velocityZ = (float)Math.Sin(time / 4000.0) * 3;
                
                // Position integrates the velocity with the same Euler step used for attitude.
                positionX += velocityX * (float)intervalMs / 1000;
                positionY += velocityY * (float)intervalMs / 1000;
                positionZ += velocityZ * (float)intervalMs / 1000;

                time += intervalMs;
            }

            // 添加一些事件标记
            _eventMarkers.Add(new EventMarker { Time = 5.0, Type = "arming", Description = "电机启动" });
            _eventMarkers.Add(new EventMarker { Time = 10.0, Type = "takeoff", Description = "起飞" });
            _eventMarkers.Add(new EventMarker { Time = 30.0, Type = "flip", Description = "翻滚动作" });
            _eventMarkers.Add(new EventMarker { Time = 45.0, Type = "landing", Description = "降落" });
            _eventMarkers.Add(new EventMarker { Time = 50.0, Type = "disarm", Description = "电机停止" });

            // 计算统计
            _statistics = CalculateStatisticsFromFrames();
            // The summary is built directly rather than from header metadata. StartTime is the
            // moment of generation.
            _summary = new BlackBoxSummary
            {
                LogCount = 1,
                TotalDataPoints = _frames.Count,
                SampleRate = sampleRate,
                Statistics = _statistics,
                HasGPS = false,
                CraftName = "模拟飞行器",
                StartTime = DateTime.Now
            };

            // Playback state is not changed here, and no FrameUpdated is raised for the first
            // frame.
            _currentFrameIndex = 0;

            OnLog($"模拟数据生成完成: {_frames.Count} 帧");
            OnDataLoaded(true);
            OnStatisticsCalculated(_statistics);
        }

        #endregion

        #region 公共方法 - 播放控制

        /// <summary>
        /// 开始播放
        /// </summary>
        public void Play()
        {
            // Without frames, Play only logs and leaves the state unchanged.
            if (_frames.Count == 0)
            {
                OnLog($"播放失败: 没有数据 (IsLoaded={IsLoaded})");
                return;
            }
            if (!IsLoaded)
            {
                OnLog($"播放失败: 数据未加载");
                return;
            }
            // A second Play while already playing only logs the position, so at most one loop is
            // started from this path.
            if (_playbackState == PlaybackState.Playing)
            {
                OnLog($"播放中: 帧 {_currentFrameIndex}/{_frames.Count}");
                return;
            }
            
            // A finished playback leaves the index at the end; Play then starts again from the
            // first frame.
            if (_currentFrameIndex >= _frames.Count) _currentFrameIndex = 0;

            // 计算播放时间范围
            if (_frames.Count > 1)
            {
                // Only logged. The time range is not used to pace playback.
                long firstTime = _frames[0].Time;
                long lastTime = _frames[_frames.Count - 1].Time;
                OnLog($"播放: {_frames.Count} 帧, 时间范围: {firstTime}ms - {lastTime}ms, 时长: {(lastTime - firstTime) / 1000.0:F2}s");
            }
            OnLog($"开始播放: 帧 {_currentFrameIndex}/{_frames.Count}");

            // The state is set before the task starts, so the loop condition is already true at
            // its first check.
            _playbackState = PlaybackState.Playing;
            _playbackCts = new CancellationTokenSource();
            _playbackStartTime = _frames.Count > 0 ? _frames[0].Time : 0;
            _playbackEndTime = _frames.Count > 0 ? _frames[_frames.Count - 1].Time : 0;

            // The loop runs on a thread-pool thread. FrameUpdated and PlaybackProgressChanged
            // handlers are therefore invoked from that thread, not from the caller's.
            _playbackTask = Task.Run(async () =>
            {
                // 记录播放开始时我们所在的时间位置
                long playbackTime = _currentFrameIndex < _frames.Count ? _frames[_currentFrameIndex].Time : 0;
                // Counts frames emitted by this run, for the log line at the end.
                int frameCount = 0;
                
                try
                {
                    // The loop continues while the state is Playing and frames remain. Pause and
                    // Stop end it by changing the state and cancelling the token.
                    while (_playbackState == PlaybackState.Playing && _currentFrameIndex < _frames.Count)
                    {
                        // The token is read from the field on each pass, so the loop waits on
                        // whichever source the last Play created.
                        var token = _playbackCts.Token;
                        var currentFrame = _frames[_currentFrameIndex];
                        long currentTime = currentFrame.Time;
                        
                        // 计算下一帧应该在什么时间
                        long elapsedSinceLast = currentTime - playbackTime;
                        // playbackTime starts at the current frame's own time, so the first wait
                        // is based on an elapsed time of 0.
                        if (elapsedSinceLast < 0) elapsedSinceLast = 0;
                        
                        // 根据播放速度除以等待时间
                        // PlaybackSpeed 50x 表示 50倍速，所以等待时间应该更短
                        int waitMs = (int)(elapsedSinceLast / PlaybackSpeed);

                        // 确保至少有最小等待
                        if (waitMs < 1) waitMs = 1;
                        // The wait is the real frame gap divided by PlaybackSpeed, truncated and
                        // clamped to 1–200 ms. Frames 10 ms apart at speed 10 wait 1 ms. A 3000 ms
                        // gap at speed 10 gives 300, which is clamped to 200, and a 5 ms gap gives
                        // 0, which becomes 1.
                        if (waitMs > 200) waitMs = 200;  // 最大等待200ms

                        // Cancellation makes Task.Delay throw OperationCanceledException, which
                        // the handler below turns into a log line.
                        await Task.Delay(waitMs, token);

                        // Pause or Stop can run during the delay, so the frame is not emitted if
                        // the state has changed meanwhile.
                        if (_playbackState != PlaybackState.Playing) break;

                        // The frame is emitted before the index advances. The progress event
                        // therefore reports the index of the frame just shown.
                        OnFrameUpdated(currentFrame);
                        OnPlaybackProgressChanged();

                        // 更新播放时间记录
                        playbackTime = currentTime;
                        _currentFrameIndex++;
                        frameCount++;

                        // After the last frame the index equals Count and the state becomes
                        // Stopped. The extra progress event then reports 100% and TotalDuration.
                        if (_currentFrameIndex >= _frames.Count)
                        {
                            _playbackState = PlaybackState.Stopped;
                            OnPlaybackProgressChanged();
                        }
                    }
                    // Reached when the loop exits normally, either at the end of the frames or
                    // after a state change seen at the check after the delay.
                    OnLog($"[播放任务结束] 共播放 {frameCount} 帧");
                }
                catch (OperationCanceledException)
                {
                    OnLog("[播放任务] 已取消");
                }
                catch (Exception ex)
                {
                    // An exception thrown by an event handler also ends up here and ends the loop.
                    // It is only logged.
                    OnLog($"[播放任务错误] {ex.Message}");
                }
            });
        }

        /// <summary>
        /// 暂停播放
        /// </summary>
        public void Pause()
        {
            // Only a playing analyzer can be paused. The index is kept, so the next Play resumes
            // from the frame after the last one shown.
            if (_playbackState != PlaybackState.Playing) return;
            // The state changes before the cancel, so the loop cannot emit another frame after
            // Pause returns from this step.
            _playbackState = PlaybackState.Paused;
            _playbackCts?.Cancel();
            OnPlaybackProgressChanged();
        }

        /// <summary>
        /// 停止播放
        /// </summary>
        public void Stop()
        {
            // Runs whatever the current state, including Stopped. LoadFileAsync and Clear rely on
            // it to reset playback.
            _playbackState = PlaybackState.Stopped;
            _playbackCts?.Cancel();
            
            if (IsLoaded && _frames.Count > 0)
            {
                // Rewinds to the start and emits the first frame, so listeners show frame 0 rather
                // than nothing. With no frames, only the progress event is raised.
                _currentFrameIndex = 0;
                // 播放第一帧内容，而不是发送空帧
                OnFrameUpdated(_frames[0]);
            }
            
            OnPlaybackProgressChanged();
        }

        /// <summary>
        /// 跳转到指定进度 (0-100)
        /// </summary>
        /// <param name="progressPercent">进度百分比 0-100</param>
        public void SeekTo(double progressPercent)
        {
            // Playback is not stopped. If the loop is running, it continues from the new index.
            if (!IsLoaded || _frames.Count == 0) return;

            // 确保值在有效范围内
            progressPercent = Math.Clamp(progressPercent, 0, 100);
            
            // Example: 1000 frames at 37.5% give index 375. At 100% the result, 1000, is one past
            // the end and is pulled back to 999 below.
            _currentFrameIndex = (int)((_frames.Count * progressPercent) / 100.0);
            
            // 确保不超出最大索引
            if (_currentFrameIndex >= _frames.Count)
                _currentFrameIndex = _frames.Count - 1;
            
            // 只支持有效的索引
            if (_currentFrameIndex >= 0)
            {
                OnFrameUpdated(_frames[_currentFrameIndex]);
            }
            OnPlaybackProgressChanged();
        }

        /// <summary>
        /// 跳转到指定时间
        /// </summary>
        /// <param name="timeSeconds">时间（秒）</param>
        public void SeekToTime(double timeSeconds)
        {
            if (!IsLoaded || _frames.Count == 0) return;

            // The target is compared with frame Time directly. It is therefore on the absolute
            // scale of TimeOffset, not the first-frame-relative scale of CurrentTime.
            int targetTimeMs = (int)(timeSeconds * 1000);
            // A linear scan picks the first frame whose Time is at or after the target. With
            // frames at 0, 10, 20 ms, 0.015 s selects index 2.
            for (int i = 0; i < _frames.Count; i++)
            {
                if (_frames[i].Time >= targetTimeMs)
                {
                    _currentFrameIndex = i;
                    OnFrameUpdated(_frames[i]);
                    OnPlaybackProgressChanged();
                    return;
                }
            }

            // 如果没有找到，则跳转到最后一帧
            _currentFrameIndex = _frames.Count - 1;
            OnFrameUpdated(_frames[_currentFrameIndex]);
            OnPlaybackProgressChanged();
        }

        /// <summary>
        /// 逐帧后退
        /// </summary>
        public void Rewind(int frames = 1)
        {
            if (!IsLoaded || _frames.Count == 0) return;
            
            // Clamped at 0: index 3 with frames = 10 gives 0.
            _currentFrameIndex = Math.Max(0, _currentFrameIndex - frames);
            OnFrameUpdated(_frames[_currentFrameIndex]);
            OnPlaybackProgressChanged();
        }

        /// <summary>
        /// 逐帧前进
        /// </summary>
        public void Forward(int frames = 1)
        {
            if (!IsLoaded || _frames.Count == 0) return;

            // Clamped to the last index, so stepping forward never produces the finished state
            // that makes ProgressPercent report completion through the past-end path.
            _currentFrameIndex = Math.Min(_frames.Count - 1, _currentFrameIndex + frames);
            OnFrameUpdated(_frames[_currentFrameIndex]);
            OnPlaybackProgressChanged();
        }

        /// <summary>
        /// 跳转到开始位置
        /// </summary>
        public void GoToStart()
        {
            // SeekTo(0) gives index 0 and a reported progress of (0 + 1) / Count rather than 0.
            SeekTo(0);
        }

        /// <summary>
        /// 跳转到结束位置
        /// </summary>
        public void GoToEnd()
        {
            // SeekTo(100) clamps to the last frame, which still reports 100% because progress
            // counts the shown frame.
            SeekTo(100);
        }

        #endregion

        #region 公共方法 - 事件标记

        /// <summary>
        /// 添加用户自定义事件标记
        /// </summary>
        /// <param name="type">事件类型</param>
        /// <param name="description">描述</param>
        /// <returns>新添加的事件标记</returns>
        public EventMarker AddEventMarker(string type = "user", string? description = null)
        {
            // With nothing loaded, a blank marker is returned and nothing is added to the list.
            if (!IsLoaded) return new EventMarker();

            // The marker stores the current position in seconds relative to the first frame,
            // together with the frame index it was taken at.
            var marker = new EventMarker
            {
                Time = CurrentTime,
                Type = type,
                Description = description ?? $"用户标记 @ {CurrentTime:F2}s",
                FrameIndex = _currentFrameIndex
            };

            _eventMarkers.Add(marker);
            // The list is re-sorted on every add. List.Sort is not stable, so markers with equal
            // Time may change their relative order.
            _eventMarkers.Sort((a, b) => a.Time.CompareTo(b.Time));
            OnLog($"添加事件标记: {marker.Description}");
            return marker;
        }

        /// <summary>
        /// 获取指定时间范围的帧数据
        /// </summary>
        public List<BlackBoxFrame> GetFramesInRange(double startTime, double endTime)
        {
            var result = new List<BlackBoxFrame>();
            if (!IsLoaded) return result;

            // Both bounds are converted to milliseconds and compared with raw frame Time,
            // inclusive at both ends. For example, 1.5–2.0 s keeps frames with Time 1500 through
            // 2000.
            int startMs = (int)(startTime * 1000);
            int endMs = (int)(endTime * 1000);

            foreach (var frame in _frames)
            {
                if (frame.Time >= startMs && frame.Time <= endMs)
                {
                    result.Add(frame);
                }
            }

            return result;
        }

        #endregion

        #region 公共方法 - 数据导出

        /// <summary>
        /// 导出为 CSV 文件（动态字段名）
        /// </summary>
        /// <param name="filePath">输出文件路径</param>
        public async Task<bool> ExportToCsvAsync(string filePath)
        {
            try
            {
                if (!IsLoaded)
                {
                    OnLog("没有可导出的数据");
                    return false;
                }

                // 确保计算字段已计算
                if (!IsComputedFieldsCalculated)
                {
                    // Computed fields are recalculated here only when the flag is false. This
                    // method and ExportToRawCsvAsync are the only shown places that set it.
                    CalculateComputedFields();
                    IsComputedFieldsCalculated = true;
                }

                var sb = new StringBuilder();

                // 从帧的 RawValues 中收集所有唯一的字段名
                var allFieldNames = new HashSet<string>();
                // A field present in any frame becomes a column. Frames without it get an empty
                // cell.
                foreach (var frame in _frames)
                {
                    foreach (var kvp in frame.RawValues)
                    {
                        allFieldNames.Add(kvp.Key);
                    }
                }

                // 根据描述符中的 IFieldNames 排序，确保导出字段顺序与 .bbl 一致
                var orderedFields = new List<string>();
                // The binary parser's I-frame field order is tried first, keeping only names that
                // appear in some frame.
                if (_binaryParser.IFieldNames.Count > 0)
                {
                    foreach (var fieldName in _binaryParser.IFieldNames)
                    {
                        if (allFieldNames.Contains(fieldName))
                            orderedFields.Add(fieldName);
                    }
                }
                
                // 如果描述符字段列表为空或没有匹配，使用默认排序
                if (orderedFields.Count == 0 || !orderedFields.Contains("loopIteration"))
                {
                    // 默认字段顺序
                    var defaultOrder = new[]
                    {
                        "loopIteration", "time",
                        "axisP[0]", "axisP[1]", "axisP[2]",
                        "axisI[0]", "axisI[1]", "axisI[2]",
                        "axisD[0]", "axisD[1]", "axisD[2]",
                        "axisF[0]", "axisF[1]", "axisF[2]",
                        "rcCommand[0]", "rcCommand[1]", "rcCommand[2]", "rcCommand[3]",
                        "setpoint[0]", "setpoint[1]", "setpoint[2]", "setpoint[3]",
                        "vbatLatest", "amperageLatest", "rssi",
                        "gyroADC[0]", "gyroADC[1]", "gyroADC[2]",
                        "gyroUnfilt[0]", "gyroUnfilt[1]", "gyroUnfilt[2]",
                        "accSmooth[0]", "accSmooth[1]", "accSmooth[2]",
                        "debug[0]", "debug[1]", "debug[2]", "debug[3]", "debug[4]", "debug[5]", "debug[6]", "debug[7]",
                        "motor[0]", "motor[1]", "motor[2]", "motor[3]",
                        "eRPM[0]", "eRPM[1]", "eRPM[2]", "eRPM[3]",
                        "flightModeFlags", "stateFlags", "failsafePhase",
                        "rxSignalReceived", "rxFlightChannelsValid"
                    };
                    
                    // The descriptor order is discarded whenever it produced no names or lacked
                    // loopIteration. The fixed default list is used instead, again filtered to
                    // names that appear in some frame.
                    orderedFields.Clear();
                    foreach (var fieldName in defaultOrder)
                    {
                        if (allFieldNames.Contains(fieldName) && !orderedFields.Contains(fieldName))
                            orderedFields.Add(fieldName);
                    }
                }
                
                // 将剩余的字段（不在默认顺序中的）添加到末尾
                foreach (var fieldName in allFieldNames.OrderBy(f => f))
                {
                    // Names not yet placed are appended in the order given by OrderBy's default
                    // string comparison, so every collected field gets exactly one column.
                    if (!orderedFields.Contains(fieldName))
                        orderedFields.Add(fieldName);
                }

                OnLog($"[Export] 导出 {orderedFields.Count} 个原始字段");

                // 生成表头
                sb.AppendLine(string.Join(",", orderedFields));

                // 数据行 - 使用原始值
                int frameCount = 0;
                foreach (var frame in _frames)
                {
                    var values = new List<string>();
                    foreach (var fieldName in orderedFields)
                    {
                        // 特殊处理 time 字段 - 必须是 int
                        if (fieldName == "time")
                        {
                            // The time column is written from frame.RawTime instead of RawValues,
                            // so its cell comes from that property even when RawValues holds a
                            // different "time" value.
                            values.Add(frame.RawTime.ToString());
                        }
                        else if (frame.RawValues.TryGetValue(fieldName, out long val))
                        {
                            values.Add(val.ToString());
                        }
                        else
                        {
                            // The empty cell keeps every row's column count equal to the header's.
                            values.Add("");
                        }
                    }
                    sb.AppendLine(string.Join(",", values));

                    frameCount++;
                    // Progress is logged every 10,000 frames.
                    if (frameCount % 10000 == 0)
                    {
                        OnLog($"[Export] 已处理 {frameCount} / {_frames.Count} 帧");
                    }
                }

                // The whole CSV is built in memory and written in one call. Field names and values
                // are not quoted in this export.
                await File.WriteAllTextAsync(filePath, sb.ToString());
                OnLog($"[Export] 已导出 {frameCount} 帧到: {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                OnLog($"[Export] 导出失败: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// 导出为 CSV - 使用原始值，字段顺序与 .bbl 完全一致（包含头部元数据）
        /// </summary>
        public async Task<bool> ExportToRawCsvAsync(string filePath)
        {
            // Uses the same column-ordering rules as ExportToCsvAsync. Unlike it, this export
            // quotes the header names, prepends header metadata, reads time from RawValues like
            // any other field, and appends 18 computed columns.
            try
            {
                if (!IsLoaded)
                {
                    OnLog("没有可导出的数据");
                    return false;
                }

                // 确保计算字段已计算
                if (!IsComputedFieldsCalculated)
                {
                    // The computed fields are refreshed before export so the appended columns hold
                    // values for the current frames.
                    CalculateComputedFields();
                    IsComputedFieldsCalculated = true;
                }

                // 先从帧的 RawValues 中收集所有唯一的字段名（I帧字段）
                var allFieldNames = new HashSet<string>();
                foreach (var frame in _frames)
                {
                    foreach (var kvp in frame.RawValues)
                    {
                        allFieldNames.Add(kvp.Key);
                    }
                }

                // 根据描述符中的 IFieldNames 排序，确保导出字段顺序与 .bbl 文件一致
                var orderedFields = new List<string>();
                if (_binaryParser.IFieldNames.Count > 0)
                {
                    foreach (var fieldName in _binaryParser.IFieldNames)
                    {
                        if (allFieldNames.Contains(fieldName))
                            orderedFields.Add(fieldName);
                    }
                }
                
                // 如果描述符字段列表为空或没有匹配，使用默认排序
                if (orderedFields.Count == 0 || !orderedFields.Contains("loopIteration"))
                {
                    // 默认字段顺序
                    var defaultOrder = new[]
                    {
                        "loopIteration", "time",
                        "axisP[0]", "axisP[1]", "axisP[2]",
                        "axisI[0]", "axisI[1]", "axisI[2]",
                        "axisD[0]", "axisD[1]", "axisD[2]",
                        "axisF[0]", "axisF[1]", "axisF[2]",
                        "rcCommand[0]", "rcCommand[1]", "rcCommand[2]", "rcCommand[3]",
                        "setpoint[0]", "setpoint[1]", "setpoint[2]", "setpoint[3]",
                        "vbatLatest", "amperageLatest", "rssi",
                        "gyroADC[0]", "gyroADC[1]", "gyroADC[2]",
                        "gyroUnfilt[0]", "gyroUnfilt[1]", "gyroUnfilt[2]",
                        "accSmooth[0]", "accSmooth[1]", "accSmooth[2]",
                        "debug[0]", "debug[1]", "debug[2]", "debug[3]", "debug[4]", "debug[5]", "debug[6]", "debug[7]",
                        "motor[0]", "motor[1]", "motor[2]", "motor[3]",
                        "eRPM[0]", "eRPM[1]", "eRPM[2]", "eRPM[3]",
                        "flightModeFlags", "stateFlags", "failsafePhase",
                        "rxSignalReceived", "rxFlightChannelsValid"
                    };
                    
                    orderedFields.Clear();
                    foreach (var fieldName in defaultOrder)
                    {
                        if (allFieldNames.Contains(fieldName) && !orderedFields.Contains(fieldName))
                            orderedFields.Add(fieldName);
                    }
                }
                
                // 将剩余的字段（不在默认顺序中的）添加到末尾
                foreach (var fieldName in allFieldNames.OrderBy(f => f))
                {
                    if (!orderedFields.Contains(fieldName))
                        orderedFields.Add(fieldName);
                }

                OnLog($"[Raw Export] 导出 {orderedFields.Count} 个原始字段");

                // 生成表头 - 与 .bbl 格式一致，包含头部元数据
                var sb = new StringBuilder();

                // 添加头部元数据
                if (_binaryParser != null && _binaryParser.HeaderMetadata.Count > 0)
                {
                    // The metadata block is written only when the binary parser holds header
                    // metadata. A fixed Product row always opens that block.
                    sb.AppendLine($"\"Product\",\"Blackbox flight data recorder by Alex Doe\"");
                    
                    // 按顺序输出关键头部字段
                    string[] keyFields = new[] {
                        "firmwareType", "firmware", "firmwarePatch", "firmwareVersion", "Firmware revision", "Firmware date",
                        "Board information", "Log start datetime", "Craft name",
                        "frameIntervalI", "frameIntervalPNum", "frameIntervalPDenom",
                        "minthrottle", "maxthrottle", "gyroScale", "motorOutput", "acc_1G",
                        "vbatscale", "vbatmincellvoltage", "vbatwarningcellvoltage", "vbatmaxcellvoltage",
                        "vbatref", "currentMeterOffset", "currentMeterScale", "looptime",
                        "gyro_sync_denom", "pid_process_denom", "thrMid", "thrExpo", "tpa_mode", "tpa_rate",
                        "tpa_breakpoint", "rc_rates", "rc_expo", "rates", "rate_limits", "rollPID", "pitchPID",
                        "yawPID", "levelPID", "magPID", "d_max_gain", "d_max_advance",
                        "dterm_filter_type", "dterm_lpf_hz", "dterm_lpf_dyn_hz", "dterm_filter2_type",
                        "dterm_lpf2_hz", "yaw_lpf_hz", "dterm_notch_hz", "dterm_notch_cutoff",
                        "itermWindupPointPercent", "iterm_relax", "iterm_relax_type", "iterm_relax_cutoff",
                        "pidAtMinThrottle", "anti_gravity_gain", "anti_gravity_cutoff_hz", "anti_gravity_p_gain",
                        "abs_control_gain", "use_integrated_yaw", "ff_transition", "ff_averaging", "ff_smooth_factor", "ff_jitter_factor", "ff_boost", "ff_max_rate_limit",
                        "yawRateAccelLimit", "rateAccelLimit", "pidSumLimit", "pidSumLimitYaw", "deadband", "yaw_deadband",
                        "gyro_lpf", "gyro_soft_type", "gyro_lowpass_hz", "gyro_lowpass_dyn_hz",
                        "gyro_soft2_type", "gyro_lowpass2_hz", "gyro_notch_hz", "gyro_notch_cutoff",
                        "gyro_to_use", "dyn_notch_max_hz", "dyn_notch_count", "dyn_notch_q",
                        "dyn_notch_min_hz", "dshot_bidir", "motor_poles",
                        "gyro_rpm_notch_harmonics", "gyro_rpm_notch_q", "gyro_rpm_notch_min",
                        "rpm_filter_fade_range_hz", "rpm_notch_lpf", "acc_lpf_hz",
                        "acc_hardware", "baro_hardware", "gyro_cal_on_first_arm",
                        "airmode_activate_throttle", "serialrx_provider", "unsynced_fast_pwm",
                        "fast_pwm_protocol", "motor_pwm_rate", "digitalIdleOffset", "debug_mode",
                        "features", "rc_smoothing_mode", "rc_smoothing_auto_factor_setpoint",
                        "rc_smoothing_auto_factor_throttle", "rc_smoothing_feedforward_hz",
                        "rc_smoothing_setpoint_hz", "rc_smoothing_throttle_hz", "rc_smoothing_debug_axis",
                        "rc_smoothing_active_cutoffs_ff_sp_thr", "rc_smoothing_rx_average",
                        "rates_type", "fields_disabled_mask", "blackbox_high_resolution",
                        "vbat_sag_compensation", "dynamic_idle_min_rpm", "dyn_idle_p_gain",
                        "dyn_idle_i_gain", "dyn_idle_d_gain", "dyn_idle_max_increase",
                        "simplified_pids_mode", "simplified_master_multiplier",
                        "simplified_i_gain", "simplified_d_gain", "simplified_pi_gain",
                        "simplified_d_max_gain", "simplified_feedforward_gain",
                        "simplified_pitch_d_gain", "simplified_pitch_pi_gain",
                        "simplified_dterm_filter", "simplified_dterm_filter_multiplier",
                        "simplified_gyro_filter", "simplified_gyro_filter_multiplier",
                        "motor_output_limit", "throttle_limit_type", "throttle_limit_percent",
                        "throttle_boost", "throttle_boost_cutoff"
                    };
                    
                    // Known keys are written first in the listed order, each one only if present
                    // in the metadata.
                    foreach (var key in keyFields)
                    {
                        if (_binaryParser.HeaderMetadata.TryGetValue(key, out var value))
                        {
                            sb.AppendLine($"\"{key}\",\"{value}\"");
                        }
                    }
                    
                    // 输出读取到的头部字段
                    OnLog($"[Header Export] 共 {_binaryParser.HeaderMetadata.Count} 个头部元数据");
                    // Every header entry is also logged, one line per key.
                    foreach (var kv in _binaryParser.HeaderMetadata)
                    {
                        OnLog($"  {kv.Key} = {kv.Value}");
                    }

                    // 添加字段描述符（Field I name, Field I predictor, Field I encoding, Field I signed）
                    if (_binaryParser.IFieldNames.Count > 0)
                    {
                        // Descriptor rows list the I-frame field names in quotes, followed by
                        // their predictors, encodings and signed flags as produced by ToString.
                        sb.AppendLine();
                        sb.AppendLine($"\"Field I name\",{string.Join(",", _binaryParser.IFieldNames.Select(f => $"\"{f}\""))}");
                        sb.AppendLine($"\"Field I predictor\",{string.Join(",", _binaryParser.IFieldPredictors.Select(p => p.ToString()))}");
                        sb.AppendLine($"\"Field I encoding\",{string.Join(",", _binaryParser.IFieldEncodings.Select(e => e.ToString()))}");
                        sb.AppendLine($"\"Field I signed\",{string.Join(",", _binaryParser.IFieldSigned.Select(s => s.ToString()))}");
                    }

                    sb.AppendLine(); // 空行分隔
                    
                    // 添加其他头部字段（不在keyFields中的）
                    foreach (var kvp in _binaryParser.HeaderMetadata)
                    {
                        // Headers already written as known keys are skipped, and so is every key
                        // starting with "Field ", since descriptors are written only through the
                        // rows above.
                        if (!keyFields.Contains(kvp.Key) && !kvp.Key.StartsWith("Field "))
                        {
                            sb.AppendLine($"\"{kvp.Key}\",\"{kvp.Value}\"");
                        }
                    }
                    
                    // A blank line separates the metadata from the column header row.
                    sb.AppendLine(); // 空行分隔头部和数据
                }

                // 添加计算字段到表头
                var headerFields = orderedFields.Concat(new[] { "heading[0]", "heading[1]", "heading[2]", "axisSum[0]", "axisSum[1]", "axisSum[2]", "rcCommands[0]", "rcCommands[1]", "rcCommands[2]", "rcCommands[3]", "axisError[0]", "axisError[1]", "axisError[2]", "gpsCartesianCoords[0]", "gpsCartesianCoords[1]", "gpsCartesianCoords[2]", "gpsDistance", "gpsHomeAzimuth" }).ToList();
                // The header row lists the ordered raw fields followed by 18 computed names, all
                // quoted: three heading, three axisSum, four rcCommands, three axisError, three
                // gpsCartesianCoords, then gpsDistance and gpsHomeAzimuth.
                sb.AppendLine(string.Join(",", headerFields.Select(f => $"\"{f}\"")));

                // 数据行 - 使用原始值，保持与 .bbl 一致的顺序
                int frameCount = 0;
                foreach (var frame in _frames)
                {
                    var values = new List<string>();
                    // Unlike ExportToCsvAsync, a missing value, time included, is written as an
                    // empty cell.
                    foreach (var fieldName in orderedFields)
                    {
                        // 尝试从 RawValues 获取原始值
                        if (frame.RawValues.TryGetValue(fieldName, out long val))
                        {
                            values.Add(val.ToString());
                        }
                        else
                        {
                            values.Add("");
                        }
                    }

                    // 添加计算值
                    values.Add(FormatDouble(frame.Heading0));
                    // Computed values must be appended in the same order as the names added to the
                    // header row. NaN or infinite values are written as the text "NaN".
                    values.Add(FormatDouble(frame.Heading1));
                    values.Add(FormatDouble(frame.Heading2));
                    values.Add(FormatDouble(frame.AxisSum0));
                    values.Add(FormatDouble(frame.AxisSum1));
                    values.Add(FormatDouble(frame.AxisSum2));
                    values.Add(FormatDouble(frame.RcCommand0));
                    values.Add(FormatDouble(frame.RcCommand1));
                    values.Add(FormatDouble(frame.RcCommand2));
                    values.Add(FormatDouble(frame.RcCommand3));
                    values.Add(FormatDouble(frame.AxisError0));
                    values.Add(FormatDouble(frame.AxisError1));
                    values.Add(FormatDouble(frame.AxisError2));
                    values.Add(FormatDouble(frame.GpsCartesianX));
                    values.Add(FormatDouble(frame.GpsCartesianY));
                    values.Add(FormatDouble(frame.GpsCartesianZ));
                    values.Add(FormatDouble(frame.GpsDistance));
                    values.Add(FormatDouble(frame.GpsHomeAzimuth));

                    sb.AppendLine(string.Join(",", values));

                    frameCount++;
                    if (frameCount % 10000 == 0)
                    {
                        OnLog($"[Raw Export] 已处理 {frameCount} / {_frames.Count} 帧");
                    }
                }

                await File.WriteAllTextAsync(filePath, sb.ToString());
                OnLog($"[Raw Export] 已导出 {frameCount} 帧到: {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                OnLog($"[Raw Export] 导出失败: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region 数据分析

        /// <summary>
        /// 重新计算统计信息
        /// </summary>
        public void RecalculateStatistics()
        {
            // With nothing loaded, statistics are reset and no StatisticsCalculated event is
            // raised.
            if (!IsLoaded)
            {
                _statistics = new BlackBoxStatistics();
                return;
            }

            // 如果有可用的解析器数据，使用解析器统计
            if (FramesFromTextParser)
            {
                _statistics = _parser.CalculateStatistics();
            }
            else
            {
                // 否则从帧中直接计算统计信息
                _statistics = CalculateStatisticsFromFrames();
            }
            
            // Raised on both paths once the statistics object has been replaced.
            OnStatisticsCalculated(_statistics);
        }

        /// <summary>
        /// 计算Blackbox专属字段
        /// 包括: gpsCartesianCoords, axisSum, rcCommands, axisError
        /// </summary>
        public void CalculateComputedFields()
        {
            // Frame fields are updated in place, so calling this again overwrites the values from
            // the previous run.
            if (!IsLoaded || _frames.Count == 0)
            {
                OnLog("[Computed Fields] 没有可计算的数据");
                return;
            }

            OnLog($"[Computed Fields] 开始计算18个额外字段，共 {_frames.Count} 帧...");

            // GPS家用位置（用于计算距离和方位角）
            double homeLat = 0, homeLon = 0, homeAlt = 0;
            // The home position is fixed once for the whole pass and is never moved afterwards.
            bool homeSet = false;

            for (int i = 0; i < _frames.Count; i++)
            {
                var frame = _frames[i];

                // ========== 1. GPS字段 ==========
                // 使用rawValues中的原始GPS坐标转换为cartesianCoords
                // 首次锁定时记录家用位置

                if (!homeSet)
                {
                    // Home is the first frame whose GPS_coord[0] and GPS_coord[1] are both present
                    // and non-zero. Coordinates are scaled by 1e-7, so a raw 473977420 becomes
                    // 47.397742 degrees.
                    if (frame.RawValues.TryGetValue("GPS_coord[0]", out long gpsLat) &&
                        frame.RawValues.TryGetValue("GPS_coord[1]", out long gpsLon) &&
                        gpsLon != 0 && gpsLat != 0)
                    {
                        homeLon = gpsLon / 1e7;
                        homeLat = gpsLat / 1e7;
                        if (frame.RawValues.TryGetValue("GPS_altitude", out long gpsAltVal))
                        {
                            // Altitude is divided by 100. A frame without GPS_altitude leaves the
                            // home altitude at 0.
                            homeAlt = gpsAltVal / 100.0;
                        }
                        homeSet = true;
                    }
                }

                // 计算cartesianCoords（相对于家用位置的坐标）
                if (homeSet && frame.RawValues.TryGetValue("GPS_coord[0]", out long gpsLatVal) &&
                    frame.RawValues.TryGetValue("GPS_coord[1]", out long gpsLonVal))
                {
                    // 简化的坐标转换（假设短距离，使用ENU近似）
                    // 纬度约1度=111km, 经度根据纬度变化
                    double lonDiff = gpsLonVal / 1e7 - homeLon;
                    // The conversion uses a flat east/north approximation around home. At a home
                    // latitude of 60°, lonScale is 111320 × cos 60° = 55660 m per degree, so
                    // 0.0001° east gives about 5.57 m.
                    double latDiff = gpsLatVal / 1e7 - homeLat;
                    double altDiff = 0;
                    if (frame.RawValues.TryGetValue("GPS_altitude", out long gpsAlt))
                    {
                        altDiff = gpsAlt / 100.0 - homeAlt;
                    }

                    // 简化：使用米为单位的近似转换
                    double latScale = 111320.0; // 纬度: 1度约111320米
                    // Longitude degrees shrink with the cosine of the home latitude, while
                    // latitude degrees use the constant scale.
                    double lonScale = 111320.0 * Math.Cos(homeLat * Math.PI / 180.0);

                    frame.GpsCartesianX = lonDiff * lonScale;  // 东向 (X轴正方向向东)
                    frame.GpsCartesianY = latDiff * latScale; // 北向 (Y轴正方向向北)
                    // Height is relative to home altitude. It stays 0 when the frame has no
                    // GPS_altitude.
                    frame.GpsCartesianZ = altDiff;    // 高度 (Z轴正方向向上)

                    // 计算距离
                    frame.GpsDistance = Math.Sqrt(
                        frame.GpsCartesianX * frame.GpsCartesianX +
                        frame.GpsCartesianY * frame.GpsCartesianY +
                        frame.GpsCartesianZ * frame.GpsCartesianZ);

                    // 计算方位角 (atan2(cartesianX, cartesianY))
                    if (frame.GpsDistance > 0.1)
                    {
                        // atan2(east, north) measures clockwise from north: 10 m east and 0 north
                        // give 90°. A point due west gives -90°, which is shifted to 270°.
                        double azimuthRad = Math.Atan2(frame.GpsCartesianX, frame.GpsCartesianY);
                        frame.GpsHomeAzimuth = azimuthRad * 180.0 / Math.PI;
                        if (frame.GpsHomeAzimuth < 0) frame.GpsHomeAzimuth += 360;
                    }
                    else
                    {
                        // Within 0.1 m of home the direction is meaningless, so 0 is stored. The
                        // home frame itself lands here with distance 0.
                        frame.GpsHomeAzimuth = 0;
                    }
                }
                else
                {
                    // Frames before home is set, or without both coordinates, get NaN distance and
                    // azimuth. Their Cartesian X, Y and Z are left as they were.
                    frame.GpsDistance = double.NaN;
                    frame.GpsHomeAzimuth = double.NaN;
                }

                // ========== 2. axisSum (PID sum per axis) ==========
                // axisSum[i] = axisP[i] + axisI[i] + axisD[i]
                if (frame.RawValues.TryGetValue("axisP[0]", out long p0))
                    frame.AxisSum0 = p0;
                if (frame.RawValues.TryGetValue("axisI[0]", out long i0))
                    frame.AxisSum0 += i0;
                if (frame.RawValues.TryGetValue("axisD[0]", out long d0))
                    frame.AxisSum0 += d0;

                if (frame.RawValues.TryGetValue("axisP[1]", out long p1))
                    frame.AxisSum1 = p1;
                if (frame.RawValues.TryGetValue("axisI[1]", out long i1))
                    frame.AxisSum1 += i1;
                if (frame.RawValues.TryGetValue("axisD[1]", out long d1))
                    frame.AxisSum1 += d1;

                if (frame.RawValues.TryGetValue("axisP[2]", out long p2))
                    frame.AxisSum2 = p2;
                if (frame.RawValues.TryGetValue("axisI[2]", out long i2))
                    frame.AxisSum2 += i2;
                if (frame.RawValues.TryGetValue("axisD[2]", out long d2))
                    frame.AxisSum2 += d2;

                // ========== 3. rcCommands (blackbox专属转换) ==========
                // rcCommand[0-2]: (值 + 1500) / 10
                // rcCommand[3] (油门): 值 / 10
                if (frame.RawValues.TryGetValue("rcCommand[0]", out long rc0))
                    frame.RcCommand0 = (rc0 + 1500) / 10.0;
                // Roll, pitch and yaw commands are shifted by 1500 and divided by 10: raw 100
                // gives 160.0 and raw -500 gives 100.0. Throttle below is only divided, so 1200
                // gives 120.0.
                if (frame.RawValues.TryGetValue("rcCommand[1]", out long rc1))
                    frame.RcCommand1 = (rc1 + 1500) / 10.0;
                if (frame.RawValues.TryGetValue("rcCommand[2]", out long rc2))
                    frame.RcCommand2 = (rc2 + 1500) / 10.0;
                if (frame.RawValues.TryGetValue("rcCommand[3]", out long rc3))
                    frame.RcCommand3 = rc3 / 10.0;

                // ========== 4. axisError (设定点与陀螺仪的误差) ==========
                // axisError[i] = setpoint[i] / 10 - gyroADC[i] / 10
                if (frame.RawValues.TryGetValue("setpoint[0]", out long sp0) &&
                    frame.RawValues.TryGetValue("gyroADC[0]", out long ga0))
                    frame.AxisError0 = (sp0 - ga0) / 10.0;

                // The error is set only when both setpoint and gyroADC exist for the axis.
                // Setpoint 500 with gyro 480 gives (500 - 480) / 10 = 2.0.
                if (frame.RawValues.TryGetValue("setpoint[1]", out long sp1) &&
                    frame.RawValues.TryGetValue("gyroADC[1]", out long ga1))
                    frame.AxisError1 = (sp1 - ga1) / 10.0;

                if (frame.RawValues.TryGetValue("setpoint[2]", out long sp2) &&
                    frame.RawValues.TryGetValue("gyroADC[2]", out long ga2))
                    frame.AxisError2 = (sp2 - ga2) / 10.0;

                // 每5万帧输出进度
                if ((i + 1) % 50000 == 0)
                {
                    // Progress is logged every 50,000 frames.
                    OnLog($"[Computed Fields] 已处理 {i + 1} / {_frames.Count} 帧");
                }
            }

            // If no frame ever had a GPS fix, the logged home stays (0, 0, 0).
            OnLog($"[Computed Fields] 计算完成！共 {_frames.Count} 帧，GPS家用位置: ({homeLat:F6}, {homeLon:F6}, {homeAlt:F1}m)");
        }

        /// <summary>
        /// Set to true only by the two export methods after they run CalculateComputedFields. The
        /// load paths run the calculation without touching this flag.
        /// </summary>
        public bool IsComputedFieldsCalculated { get; private set; }

        /// <summary>
        /// Used for the computed export columns, where NaN marks GPS values that have no home
        /// position.
        /// </summary>
        private static string FormatDouble(double value)
        {
            // NaN and both infinities are all written as the text "NaN". G17 keeps enough digits
            // to round-trip the double, with a decimal point whatever the system's culture.
            if (double.IsNaN(value) || double.IsInfinity(value))
                return "NaN";
            return value.ToString("G17", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// 从帧数据直接计算统计信息（GPS速度优先，否则从电机转速估算）
        /// </summary>
        private BlackBoxStatistics CalculateStatisticsFromFrames()
        {
            var stats = new BlackBoxStatistics();
            // With no frames, an all-default statistics object is returned.
            if (_frames.Count == 0) return stats;

            float maxSpeed = 0, maxG = 0, maxAltitude = 0;
            int count = 0;
            float totalSpeed = 0, totalG = 0;
            float currentSpeed = 0;
            bool hasGpsSpeed = false;

            // 单位: m/s
            for (int i = 1; i < _frames.Count; i++)
            {
                var curr = _frames[i];
                
                // GPS速度优先，使用 /100（cm/s -> m/s）
                if (curr.GPSSpeed > 0)
                {
                    // GPSSpeed is treated as cm/s: 1250 becomes 12.5 m/s.
                    hasGpsSpeed = true;
                    float speed = curr.GPSSpeed / 100.0f;
                    if (speed > maxSpeed) maxSpeed = speed;
                    totalSpeed += speed;
                    count++;
                    currentSpeed = speed;
                }
                else
                {
                    // GPS速度为0，尝试从电机转速估算当前速度
                    // 用最大电机转速减基准值作为速度估算
                    int maxMotor = Math.Max(Math.Max(curr.Motor1, curr.Motor2), Math.Max(curr.Motor3, curr.Motor4));
                    // The per-frame fallback uses the highest motor output: 1600 gives (1600 -
                    // 1000) / 10 = 60, and values of 1000 or less give 0.
                    currentSpeed = Math.Max(0, (maxMotor - 1000) / 10.0f); // 简化估算
                    if (currentSpeed > maxSpeed) maxSpeed = currentSpeed;
                    totalSpeed += currentSpeed;
                    // count grows on both branches, so AvgSpeed averages GPS speeds and motor
                    // estimates together over Count - 1 frames.
                    count++;
                }

                // G力计算
                float gMagnitude = (float)Math.Sqrt(curr.AccX * curr.AccX + curr.AccY * curr.AccY + curr.AccZ * curr.AccZ);
                // The magnitude is in whatever units AccX, AccY and AccZ use. The mock generator,
                // for instance, yields roughly 9.8 to 11.9.
                if (gMagnitude > maxG) maxG = gMagnitude;
                totalG += gMagnitude;

                // 海拔
                if (curr.GPSAlt > maxAltitude) maxAltitude = curr.GPSAlt;
            }

            // 如果没有 GPS 数据，用电机转速估算最大速度
            if (!hasGpsSpeed && _frames.Count > 0)
            {
                // 在没有GPS的情况下，我们用电机转速来表示飞行活动
                float maxMotorSpeed = 0;
                // This second pass runs only when no frame had GPSSpeed > 0. It measures how far
                // the average of the four motors strays from 1500.
                for (int i = 1; i < _frames.Count; i++)
                {
                    var frame = _frames[i];
                    float speedEstimate = Math.Abs((frame.Motor1 + frame.Motor2 + frame.Motor3 + frame.Motor4) / 4.0f - 1500);
                    if (speedEstimate > maxMotorSpeed) maxMotorSpeed = speedEstimate;
                }
                // Example: a motor average of 1800 deviates by 300, giving 30, which replaces
                // maxSpeed if larger. Deviations of 50 or less are ignored.
                if (maxMotorSpeed > 50)
                {
                    // 估算速度：电机转速偏差的 10%
                    float estimatedSpeed = maxMotorSpeed / 10.0f;
                    if (estimatedSpeed > maxSpeed) maxSpeed = estimatedSpeed;
                }
            }

            stats.MaxSpeed = maxSpeed;
            stats.AvgSpeed = count > 0 ? totalSpeed / count : 0;
            stats.MaxG = maxG;
            // Divided by Count - 1 to match the loop that skipped frame 0. A single frame gives 0.
            stats.AvgG = _frames.Count > 1 ? totalG / (_frames.Count - 1) : 0;
            stats.MaxAltitude = maxAltitude;
            stats.TotalFrames = _frames.Count;
            // Measured from the first frame, like TotalDuration.
            stats.Duration = _frames.Count > 0 ? (_frames[_frames.Count - 1].Time - _frames[0].Time) / 1000.0 : 0;

            return stats;
        }

        /// <summary>
        /// 从帧数据生成简要摘要
        /// </summary>
        private BlackBoxSummary GenerateSummaryFromFrames()
        {
            var summary = new BlackBoxSummary();

            if (_frames.Count == 0)
            {
                return summary;
            }

            // Filled even though LoadFileAsync sets the same value again afterwards.
            summary.TotalDataPoints = _frames.Count;

            // ========== 从头部元数据提取真实配置信息 ==========
            ExtractConfigFromMetadata(summary);

            // 检测是否包含 GPS 数据
            summary.HasGPS = DetectGPSFromFrames(_frames);

            // 估算采样率
            if (_frames.Count > 1)
            {
                // Example: 2000 frames spanning 1000 ms give (int)(2000 × 1000 / 1000) = 2000 Hz.
                // A zero or negative span leaves SampleRate at its default.
                long duration = _frames[_frames.Count - 1].Time - _frames[0].Time;
                if (duration > 0)
                {
                    summary.SampleRate = (int)(_frames.Count * 1000.0 / duration);
                }
            }

            return summary;
        }

        /// <summary>
        /// 检测是否包含有效的 GPS 数据
        /// 按固定步长采样帧进行检测
        /// </summary>
        private static bool DetectGPSFromFrames(List<BlackBoxFrame> frames)
        {
            int validCount = 0;
            int totalChecked = 0;
            // About 200 frames are sampled. For example, 50,000 frames give a step of 250, and any
            // log under 400 frames is checked frame by frame.
            int stepSize = Math.Max(1, frames.Count / 200);
            int i = 0;
            while (i < frames.Count)
            {
                var frame = frames[i];
                totalChecked++;
                
                // 有效坐标：不为零（坐标为0表示 GPS 未锁定）
                bool hasValidCoord = frame.GPSLat != 0 || frame.GPSLon != 0;
                bool hasSpeed = frame.GPSSpeed > 0;
                bool hasAlt = frame.GPSAlt != 0;
                bool hasSats = frame.GPSNumSats > 0;
                
                // A sample is valid if it has any non-zero coordinate, a positive speed, or both
                // altitude and satellites. The early exit after 10 samples needs validCount ≥
                // totalChecked / 10 in integer division, so 13 checked samples need 1 valid.
                if (hasValidCoord || hasSpeed || (hasAlt && hasSats)) validCount++;
                
                // 检测到足够样本后提前返回
                if (totalChecked >= 10 && validCount >= totalChecked / 10)
                    return true;
                
                i += stepSize;
            }
            
            // 有任何一个帧包含 GPS 数据则返回 true
            if (totalChecked > 0 && validCount > 0)
                return true;
            
            // Reached only when no sampled frame was valid. Because the early test needs at least
            // one valid sample, the result is true exactly when any sample is valid.
            return false;
        }
        
        /// <summary>
        /// 从头部元数据提取真实配置信息
        /// </summary>
        private void ExtractConfigFromMetadata(BlackBoxSummary summary)
        {
            // The binary parser's metadata is read whichever parser loaded the frames. With no
            // metadata, every summary field below keeps its default.
            var headers = _binaryParser.HeaderMetadata;
            OnLog($"[Config] HeaderMetadata 键数量: {headers.Count}");
            
            // 固件版本 - 尝试不同的大小写
            summary.FirmwareVersion = GetValueCaseInsensitive(headers, 
                "Firmware revision", "firmwareRevision", "firmware");
            // For each candidate key, an exact lookup is tried before a case-insensitive scan, and
            // earlier candidates win.
            summary.FirmwareType = GetValueCaseInsensitive(headers, 
                "Firmware type", "firmwareType");
            
            // 板型和飞行器名
            summary.BoardType = GetValueCaseInsensitive(headers, 
                "Board", "board");
            summary.CraftName = GetValueCaseInsensitive(headers, 
                "Craft name", "craftName");
            
            // 飞手名称
            summary.PilotName = GetValueCaseInsensitive(headers, 
                "Pilot name", "pilotName");
            
            // 备注
            summary.Notes = GetValueCaseInsensitive(headers, 
                "Notes", "notes");
            
            // 日志时间 - 解析日期格式
            var logTimeStr = GetValueCaseInsensitive(headers, 
                "Log start datetime", "log start datetime");
            // Exact formats are tried first with the invariant culture. Strings with a trailing
            // offset match none of them and fall through to DateTime.TryParse, which uses the
            // current culture.
            if (!string.IsNullOrEmpty(logTimeStr))
            {
                OnLog($"[Config] 找到日志开始时间: {logTimeStr}");
                // 尝试解析各种日期格式
                // 格式 1: 2026-04-24T05:10:06.523+00:00
                // 格式 2: 2026/04/24 05:10:06
                var formats = new[] {
                    "yyyy-MM-ddTHH:mm:ss.fff",
                    "yyyy-MM-ddTHH:mm:ss",
                    "yyyy-MM-dd HH:mm:ss",
                    "yyyy/MM/dd HH:mm:ss",
                    "yyyy-MM-dd",
                    "yyyy/MM/dd"
                };
                
                if (DateTime.TryParseExact(logTimeStr.Trim(), formats, 
                    System.Globalization.CultureInfo.InvariantCulture, 
                    System.Globalization.DateTimeStyles.None, out var parsedTime))
                {
                    summary.StartTime = parsedTime;
                    OnLog($"[Config] 日期解析成功: {summary.StartTime:yyyy-MM-dd HH:mm:ss}");
                }
                else if (DateTime.TryParse(logTimeStr, out var generalTime))
                {
                    summary.StartTime = generalTime;
                    OnLog($"[Config] 日期解析成功(通用): {summary.StartTime:yyyy-MM-dd HH:mm:ss}");
                }
                else
                {
                    OnLog($"[Config] 日期解析失败: {logTimeStr}");
                }
            }
            else
            {
                // 打印前几个键
                foreach (var key in headers.Keys.Take(10))
                {
                    // Diagnostic output only: logs up to the first 10 keys when no log start time
                    // was found.
                    OnLog($"[Config] 键: {key} = {headers[key]}");
                }
            }
            
            // PID 配置
            var pidsValue = GetValue(headers, "PIDs");
            if (!string.IsNullOrEmpty(pidsValue))
            {
                // The value is split on commas and needs at least nine parts, taken three per
                // axis: "45,80,30,47,84,34,45,80,0" gives roll "45,80,30". Fewer parts leave all
                // three fields unset.
                var pidParts = pidsValue.Split(',');
                if (pidParts.Length >= 9)
                {
                    summary.PidRoll = $"{pidParts[0]},{pidParts[1]},{pidParts[2]}"; 
                    summary.PidPitch = $"{pidParts[3]},{pidParts[4]},{pidParts[5]}";
                    summary.PidYaw = $"{pidParts[6]},{pidParts[7]},{pidParts[8]}";
                }
            }
            // GetValue looks up the exact key, so unlike the lookups above these are
            // case-sensitive.
            summary.PidController = GetValue(headers, "PID Controller");
            
            // 陀螺仪配置
            if (int.TryParse(GetValue(headers, "Gyro sync"), out int gyroSync))
                summary.GyroSync = gyroSync;
            // int.TryParse returns false for a null or non-numeric value, so a missing or
            // malformed header leaves the summary's default in place.
            if (int.TryParse(GetValue(headers, "PID rate"), out int pidRate))
                summary.PidRate = pidRate;
            
            // 遥控器配置
            summary.RcRates = GetValue(headers, "Rates");
            summary.RcExpo = GetValue(headers, "RC expo");
            summary.SuperRate = GetValue(headers, "Super Rate");
            
            // 油门/电机
            if (int.TryParse(GetValue(headers, "minthrottle"), out int minThrottle))
                summary.MinThrottle = minThrottle;
            if (int.TryParse(GetValue(headers, "maxthrottle"), out int maxThrottle))
                summary.MaxThrottle = maxThrottle;
            summary.MotorOutput = GetValue(headers, "motorOutput");
            
            // 电池配置
            if (int.TryParse(GetValue(headers, "vbatref"), out int vbatRef))
                summary.VbatRef = vbatRef;
            
            // 加速度计/磁力计比例
            summary.AccelScale = GetValue(headers, "Accel scale");
            summary.MagScale = GetValue(headers, "mag_scale");
            
            // 功能开关
            summary.Features = GetValue(headers, "Features");
            
            // 数据版本
            if (int.TryParse(GetValue(headers, "Data version"), out int dataVersion))
                summary.DataVersion = dataVersion;
            
            // I帧/P帧频率
            if (int.TryParse(GetValue(headers, "I interval"), out int iInterval))
                summary.IInterval = iInterval;
            summary.PInterval = GetValue(headers, "P interval");
            
            // 填充所有配置到AllConfig
            foreach (var kvp in headers)
            {
                // Every header except the "Field " descriptors is copied into AllConfig, including
                // those already mapped to named properties.
                if (!kvp.Key.StartsWith("Field "))
                {
                    summary.AllConfig[kvp.Key] = kvp.Value;
                }
            }
        }
        
        /// <summary>
        /// 安全获取头部元数据值
        /// </summary>
        private static string? GetValue(Dictionary<string, string> dict, string key)
        {
            // Returns null for a missing key, which the callers either store as-is or hand to
            // int.TryParse.
            return dict.TryGetValue(key, out var value) ? value : null;
        }
        
        /// <summary>
        /// 大小写不敏感获取头部元数据值
        /// </summary>
        private static string? GetValueCaseInsensitive(Dictionary<string, string> dict, params string[] possibleKeys)
        {
            // Candidates are tried in the order given. Each one is tried exactly first, then by an
            // ordinal case-insensitive scan of all keys.
            foreach (var key in possibleKeys)
            {
                if (dict.TryGetValue(key, out var value))
                    return value;
                
                // 尝试不区分大小写匹配
                var exactMatch = dict.FirstOrDefault(kvp => kvp.Key.Equals(key, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault yields a default pair with a null Value when nothing matches, so
                // the null check detects a miss.
                if (exactMatch.Value != null)
                    return exactMatch.Value;
            }
            return null;
        }

        #endregion

        #region 私有方法 - 事件触发

        protected virtual void OnLog(string message)
        {
            // Every analyzer and binary-parser message passes through here and gains the
            // "[BlackBox]" prefix.
            LogReceived?.Invoke(this, $"[BlackBox] {message}");
        }

        protected virtual void OnPlaybackProgressChanged()
        {
            // Mirrors ProgressPercent, and adds a current time measured from the first frame.
            double progress = 0;
            double currentTime = 0;
            
            if (_frames.Count > 0)
            {
                if (_playbackState == PlaybackState.Stopped && _currentFrameIndex >= _frames.Count)
                {
                    // 播放完成
                    progress = 100;
                    // Finished playback reports 100% at the full duration rather than at the last
                    // frame's time.
                    currentTime = TotalDuration;
                }
                else if (_currentFrameIndex >= 0 && _currentFrameIndex < _frames.Count)
                {
                    // 正在播放：帧索引 + 1 对应进度
                    progress = ((_currentFrameIndex + 1) / (double)_frames.Count) * 100;
                    // The index is within range here, so the value cannot exceed 100. The cap only
                    // guards the division.
                    if (progress > 100) progress = 100;
                    // Relative to the first frame, as TotalTime is.
                    currentTime = (_frames[_currentFrameIndex].Time - _frames[0].Time) / 1000.0;
                }
                else if (_currentFrameIndex == _frames.Count)
                {
                    // The past-end index in a state other than Stopped is also reported as
                    // complete.
                    progress = 100;
                    currentTime = TotalDuration;
                }
            }
            
            var args = new PlaybackProgress
            {
                State = _playbackState,
                CurrentFrameIndex = _currentFrameIndex,
                CurrentTime = currentTime,
                TotalTime = TotalDuration,
                ProgressPercent = progress
            };
            // Invoked on the caller's thread, which is the playback task's thread when the loop
            // raises it.
            PlaybackProgressChanged?.Invoke(this, args);
        }

        protected virtual void OnFrameUpdated(BlackBoxFrame frame)
        {
            FrameUpdated?.Invoke(this, frame);
        }

        protected virtual void OnStatisticsCalculated(BlackBoxStatistics statistics)
        {
            StatisticsCalculated?.Invoke(this, statistics);
        }

        protected virtual void OnDataLoaded(bool isLoaded)
        {
            DataLoaded?.Invoke(this, isLoaded);
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // The token is cancelled before disposal so that a pending delay in the loop ends and
            // the task can finish.
            _playbackCts?.Cancel();
            _playbackCts?.Dispose();
            if (_playbackTask != null)
            {
                try
                {
                    // Waits at most 500 ms. Exceptions surfaced by Wait are swallowed.
                    _playbackTask.Wait(TimeSpan.FromMilliseconds(500));
                }
                catch { }
                try
                {
                    // Task.Dispose throws if the task has not completed, and that exception is
                    // swallowed too. The loaded frames and markers are left untouched.
                    _playbackTask.Dispose();
                }
                catch { }
            }
        }
        
        #endregion
    }
}

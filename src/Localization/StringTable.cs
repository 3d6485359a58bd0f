namespace Localization;

/// <summary>程序文本表：显示文本（中文 / 维吾尔文）与功能字符串。</summary>
public static class StringTable
{
    // 日志分类（LogEntry.Kind）
    public static string LazyString714() => "error";
    public static string kp() => "warn";
    public static string kP() => "success";
    public static string ko() => "ok";
    public static string LazyString477() => "失败";
    public static string kL() => "错误";
    public static string kl() => "警告";
    public static string LazyString528() => "注意";
    public static string kM() => "重试";
    public static string LazyString534() => "运行中";
    public static string LazyString509() => "已连接";
    public static string km() => "完成";
    public static string kN() => "已启动";
    public static string kn() => "已保存";
    public static string kO() => "✓";

    // 设置与后端地址
    public static string cV() => "";
    public static string OY() => "";
    public static string pd() => "http://";
    public static string pD() => "https://";
    public static string LazyString740() => ":";
    public static string pA() => "backend.example";
    public static string qO() => "light";
    public static string cy() => "zh-CN";

    // AI 音频核心
    public static string AiLibrarySha256() => "F03BB6785CACCD376AABE7DA3E055CA3438203ABDFCD4051F6834C6733C50CDA";
    public static string AiInstanceCreateFailed() => "无法创建 AI 音频处理实例";
    public static string AiBufferTooSmall() => "输出缓冲区至少为输入的两倍";
    public static string AiProcessFailed() => "AI 音频处理失败（错误码 ";
    public static string AiMicPassthrough() => "），已切换为麦克风直通";
    public static string AiLibraryMissing() => "缺少 AI 音频组件 draderex_audio_core.dll";
    public static string AiHashMismatch() => "AI 音频组件校验失败，请重新安装";
    public static string AiSelfTestFailed() => "AI 音频组件自检失败";
    public static string AiLeaseAlgorithm() => "ES256";
    public static string AiLeaseMissing() => "没有有效的音频授权，请重新登录后再试";
    public static string AiLeaseRejected() => "音频授权校验未通过，错误码 ";

    // 音频引擎：录音器（AudioRecorder）
    public static string aBf() => "00000003-0000-0010-8000-00aa00389b71";
    public static string aaY() => "; ";
    public static string aax() => "（所选麦克风没有可用的尝试记录）";
    public static string aay() => "所选麦克风无法启动：";
    public static string aaZ() => "（无尝试记录）";
    public static string aaz() => "无法启动任何麦克风：";
    public static string aBa() => "WASAPI：未找到默认麦克风";
    public static string aBA() => "WASAPI：未找到麦克风 ";
    public static string aBB() => "WASAPI";
    public static string aBb() => "WASAPI 启动异常：";
    public static string aBC() => "WaveIn：系统中没有录音设备";
    public static string aBD() => "WaveIn：所选设备编号无效";
    public static string aBc() => "WaveIn：未找到可用麦克风";
    public static string aBd() => "WaveIn";
    public static string aBE() => "WaveIn 格式 ";
    public static string aan() => "Hz/";
    public static string aaO() => "bit/";
    public static string aao() => "ch/";
    public static string aBe() => "ch 失败：";
    public static string Oo() => " | ";
    public static string ZG() => " 失败：";
    public static string aAn() => "Audio";
    public static string aBF() => "已按信号强度自动选择输入声道";

    // 音频引擎：抖音音频中转（AudioRelay）
    public static string abf() => "正在启动音频中转…";
    public static string KX() => "CABLE-A";
    public static string abG() => "未找到虚拟声卡，请先安装声卡驱动";
    public static string alJ() => "缓冲区溢出：已缓冲 ";
    public static string alj() => " 字节，输入 ";
    public static string alK() => " 字节，接收 ";
    public static string alk() => "无输出统计";
    public static string alL() => "30 秒统计：数据包 ";
    public static string all() => "，输入 ms ";
    public static string alM() => "，丢弃次数 ";
    public static string alm() => "，丢弃 ms ";
    public static string alN() => "，写入失败 ";
    public static string aln() => "，峰值缓冲 ms ";
    public static string alO() => "音频运行正常";
    public static string alP() => "麦克风采集异常停止，正在重启";
    public static string alo() => "麦克风采集已停止，正在重启";
    public static string alp() => "音频输出已恢复";
    public static string alQ() => "音频输出恢复失败，已停止";
    public static string LookupString3933() => "输出恢复失败：";
    public static string abg() => "音频中转已启动：模式 ";
    public static string abH() => "格式未知";
    public static string abh() => "，输出设备 ";
    public static string abI() => "，缓冲 ms ";
    public static string LazyString517() => "麦克风采集已启动";
    public static string LazyString522() => "虚拟声卡输出已启动";
    public static string abi() => "全部就绪，可以开播";
    public static string abJ() => "音频中转已停止";
    public static string LookupString3941() => "麦克风采集已重启，尝试次数 ";
    public static string LookupString3942() => "麦克风已重新连接";
    public static string LookupString3943() => "麦克风重启失败，第 ";
    public static string LookupString3944() => " 次：";
    public static string LookupString3945() => "麦克风多次重启失败，已停止";
    public static string LookupString3934() => "输出回调停滞";
    public static string LookupString3935() => "检测到输出停滞，正在恢复";
    public static string LookupString3936() => "默认录音设备已变化，重新打开采集";
    public static string LookupString3937() => "检测到麦克风切换，正在重新连接";
    public static string LookupString3938() => "麦克风数据中断，重新打开采集";
    public static string LookupString3939() => "麦克风无数据，正在重新连接";
    public static string LookupString3940() => "监控任务异常：";

    // 音频引擎：声卡输出（ResilientPlayer）；致命错误按语言无关的 HRESULT 识别，0x88890004（设备失效）可恢复
    public static string aCJ() => "未找到音频输出设备 ";
    public static string aCj() => "，请确认虚拟声卡已安装并启用";
    public static string aCK() => "WASAPI 输出已创建：";
    public static string aCk() => "，源格式 ";
    public static string aCL() => "，设备混音格式 ";
    public static string aAW() => "输出到达流末尾";
    public static string aAX() => "音频输出发生不可恢复错误";
    public static string aCM() => "输出意外停止";
    public static string aCl() => "输出错误：";
    public static string aCm() => "正在恢复音频输出，原因：";
    public static string LookupString3955() => "音频输出已恢复，尝试次数 ";
    public static string LookupString3956() => "音频输出恢复第 ";
    public static string LookupString3957() => " 次失败：\"";
    public static string pb() => "\"";
    public static string aCN() => "0x88890008";
    public static string aCn() => "0x88890010";
    public static string aCO() => "0x80070005";

    // 音频引擎：原生 DSP（Pipeline、FileProcessor）
    public static string aCd() => "draderex_core.dll";
    public static string aCE() => "缺少原生音频组件 draderex_core.dll";
    public static string aCe() => "原生音频组件参数校验失败，索引 ";
    public static string PipelineSelfCheckFailed() => "原生音频组件自检失败，项目 ";
    public static string aCG() => "立体声输入长度不足";
    public static string aCg() => "stereo";
    public static string aCH() => "输出缓冲区长度不足";
    public static string aCh() => "原生音频管线失败（错误码 ";
    public static string abu() => "）";
    public static string aCI() => "四路输入长度不一致";
    public static string aCi() => "八声道输出缓冲区太小";
    public static string tv() => "output";
    public static string aCb() => "无法创建原生文件处理器";
    public static string aCC() => "输入须为立体声交错数据且输出不小于输入";
    public static string aCc() => "input";
    public static string aCD() => "原生文件处理失败（错误码 ";

    // 音频引擎：AI 降噪进程（ShieldWorker）；清单键与算法名须与工作进程一致
    public static string NNoiseManifestFileName() => "nnoise.json";
    public static string AiDenyManifestFileName() => "ai-denoise.json";
    public static string AiManifestInvalid() => "AI 降噪配置文件无效";
    public static string AiAlgorithmMismatch() => "AI 降噪算法不符";
    public static string RnnoiseAlgorithm() => "RNNoise";
    public static string SpectralWienerAlgorithm() => "AudioShield";
    public static string AiManifestValuesInvalid() => "AI 降噪配置参数无效";
    public static string AiWorkerArgument() => "-u";
    public static string AiRepoArgument() => "--repo";
    public static string AiWetArgument() => "--wet";
    public static string AiStepsArgument() => "--steps";
    public static string AiSnrArgument() => "--snr-db";
    public static string AiMagicInvalid() => "AI 降噪进程握手失败";
    public static string AiLogPrefix() => "[AI] ";
    public static string AiReady() => " 已就绪";
    public static string AiQueueFull() => "queue-full";
    public static string AiResponseFrameInvalid() => "AI 降噪进程返回帧长度错误";
    public static string AiDisabled() => " 已停用（";

    // 音频引擎：视频号直播导播（VirtualCableBridge）；声卡状态码：CableStateActive 与 ko() 相同
    public static string CableBridgeTag() => "CableBridge";
    public static string CableOutputDeviceName() => "CABLE-D";
    public static string CableStateActive() => "ok";
    public static string LazyString712() => "recovering";
    public static string LookupString3959() => "正在启动直播导播音频…";
    public static string LookupString3960() => "未找到虚拟声卡输出设备，请先安装";
    public static string LookupString3961() => "虚拟声卡输出：";
    public static string LookupString3962() => " 声道";
    public static string LookupString3963() => "仅播放背景音乐（不采集麦克风）";
    public static string LookupString3964() => "已跳过麦克风采集";
    public static string LookupString3965() => "采集格式：";
    public static string LookupString3966() => "未采集";
    public static string DeviceSeparator() => "，输出设备 ";
    public static string LookupString3967() => "。";
    public static string LookupString3968() => "音效链已就绪";
    public static string LookupString4007() => "声卡输出已恢复";
    public static string LookupString3969() => "直播导播音频已启动";
    public static string OverflowLogPrefix() => "缓冲区溢出：已缓冲 ";
    public static string OverflowLogIncoming() => " 字节，输入 ";
    public static string OverflowLogAccepted() => " 字节，接收 ";
    public static string NoBgmStats() => "无背景音乐统计";
    public static string StatsLogChunks() => "30 秒统计：数据块 ";
    public static string LookupString4004() => "，字节 ";
    public static string LookupString4005() => "，帧 ";
    public static string LookupString4006() => "，当前缓冲 ms ";
    public static string StatsLogPeakMs() => "，峰值缓冲 ms ";
    public static string StatsLogDiscards() => "，丢弃次数 ";
    public static string StatsLogDiscardedMs() => "，丢弃 ms ";
    public static string StatsLogOverflows() => "，溢出 ";
    public static string StatsLogBgm() => "，BGM：";
    public static string StatsSummary() => "音频运行正常";
    public static string CaptureStoppedWithError() => "麦克风采集异常停止，正在重启";
    public static string CaptureStopped() => "麦克风采集已停止，正在重启";
    public static string LookupString4008() => "声卡输出恢复失败，已停止";
    public static string LookupString3970() => "直播导播音频已停止";
    public static string LookupString4009() => "麦克风多次重启失败，已停止";
    public static string LookupString4010() => "输出停止读取";
    public static string LookupString4000() => "输出停滞，已请求恢复";
    public static string LookupString4011() => "检测到声卡输出停滞，正在恢复";
    public static string LookupString4012() => "输出持续静音";
    public static string LookupString4002() => "输出静音超过 3 秒，已请求恢复";
    public static string LookupString4013() => "检测到声卡输出无声，正在恢复";
    public static string LookupString4003() => "输出监控异常：";

    // 音频引擎：背景音乐与音效链（BgmSampleProvider、StereoEffectChain、LevelMeterProvider）
    public static string InvalidBgmSourceFormat() => "音源须为 48kHz 32 位浮点立体声";
    public static string LoopFilesLoadedPrefix() => "已加载背景音乐 ";
    public static string LoopFilesLoadedSuffix() => " 个文件";
    public static string LoopFilesLoadFailed() => "背景音乐加载失败：";
    public static string LookupString3971() => "背景音乐文件均无法解码";
    public static string DiagReadCalls() => "读取 ";
    public static string DiagShortReads() => "，欠载 ";
    public static string DiagShortMilliseconds() => "，欠载 ms ";
    public static string DiagGuardRuns() => "，清理 ";
    public static string DiagGuardMilliseconds() => "，清理 ms ";
    public static string DiagRenderedBlocks() => "，渲染块 ";
    public static string DiagPaddedBlocks() => "，补零块 ";
    public static string DiagPeakQueued() => "，峰值排队 ";
    public static string AudioLogCategory() => "Audio";
    public static string EffectInitFailed() => "音效链初始化失败：";
    public static string EffectInitSeparator() => "：";
    public static string EffectChainReady() => "音效链已就绪";
    public static string EffectBlockTooShort() => "音效处理块长度须为 512";
    public static string xC() => "count";

    // 音频引擎：启动失败的阶段说明（ErrorFormatter），中文 / 维吾尔文
    public static string StartStageGeneric() => "音频启动失败：";
    public static string StartStageGenericUg() => "ئاۋاز قوزغىتىش مەغلۇپ بولدى: ";
    public static string StartStageDevice() => "虚拟声卡不可用：";
    public static string StartStageDeviceUg() => "ۋىرتۇئال ئاۋاز كارتىسىنى ئىشلەتكىلى بولمايدۇ: ";
    public static string StartStageEngine() => "音频引擎初始化失败：";
    public static string StartStageEngineUg() => "ئاۋاز ماتورىنى قوزغىتىش مەغلۇپ بولدى: ";
    public static string StartStageCapture() => "麦克风启动失败：";
    public static string StartStageCaptureUg() => "مىكروفوننى قوزغىتىش مەغلۇپ بولدى: ";
    public static string StartStageOutput() => "声卡输出启动失败：";
    public static string StartStageOutputUg() => "ئاۋاز كارتىسى چىقىرىشىنى قوزغىتىش مەغلۇپ بولدى: ";

    // 虚拟声卡（DriverInstaller，与抖音页共用）：抖音用 CABLE-A（tools\vbcable），摄像头 CABLE-C、视频号 CABLE-D（C+D 驱动包）
    public static string yU() => "A";
    public static string aeY() => "C";
    public static string aey() => "D";
    public static string LookupString3972() => "rawDeviceId";
    public static string lx() => "cable";
    public static string lZ() => "CABLE-";
    public static string zM() => "tools";
    public static string aEI() => "vbcable";
    public static string aEi() => "VBCABLE_Setup_x64.exe";
    public static string afj() => "vbcable_cd\\VBCABLE_Setup_x64.exe";
    public static string JL() => "control.exe";
    public static string aEd() => "mmsys.cpl,,1";
    public static string aEL() => "runas";
    public static string LookupString3973() => " 已被禁用";
    public static string LookupString3974() => " چەكلەنگەن";
    public static string LookupString3975() => "检测到虚拟声卡 CABLE-";
    public static string LookupString3976() => " 已被禁用，请在“声音 → 录制”中启用 CABLE-";
    public static string LookupString3977() => " Output。";
    public static string LookupString3978() => " ۋىرتۇئال ئاۋاز كارتىسى چەكلەنگەن، «ئاۋاز ← خاتىرىلەش» بېتىدە CABLE-";
    public static string LookupString3979() => " Output نى قوزغىتىڭ.";
    public static string aED() => "打开声音设置";
    public static string pY() => "ئاۋاز تەڭشىكىنى ئېچىش";
    public static string DZ() => "取消";
    public static string Dz() => "بىكار قىلىش";
    public static string LookupString3980() => "安装虚拟声卡 CABLE-";
    public static string LookupString3981() => " ۋىرتۇئال ئاۋاز كارتىسىنى ئورنىتىش";
    public static string LookupString3982() => "需要虚拟声卡 CABLE-";
    public static string LookupString3983() => "，是否立即安装？需要管理员权限。";
    public static string LookupString3984() => " ئۈچۈن CABLE-";
    public static string LookupString3985() => " ۋىرتۇئال ئاۋاز كارتىسى كېرەك، ھازىرلا ئورنىتامسىز؟ باشقۇرغۇچى ھوقۇقى كېرەك.";
    public static string aEH() => "立即安装";
    public static string aEh() => "ھازىرلا ئورنىتىش";
    public static string aEJ() => "安装包缺失";
    public static string aEj() => "ئورنىتىش بوغچىسى كەم";
    public static string LookupString3986() => "未找到声卡安装程序，请重新安装本软件";
    public static string LookupString3987() => "ئاۋاز كارتىسى ئورنىتىش پروگراممىسى تېپىلمىدى، بۇ يۇمشاق دېتالنى قايتا ئورنىتىڭ";
    public static string LookupString3988() => "无法启动安装程序";
    public static string LookupString3989() => "安装未完成";
    public static string LookupString3990() => "ئورنىتىش تاماملانمىدى";
    public static string LookupString3991() => "仍未检测到 CABLE-";
    public static string LookupString3992() => "，请重启电脑后再试";
    public static string LookupString3993() => "CABLE-";
    public static string LookupString3994() => " يەنىلا بايقالمىدى، كومپيۇتېرنى قايتا قوزغىتىپ قايتا سىناڭ";
    public static string LookupString3995() => "安装失败";
    public static string LookupString3996() => "ئورنىتىش مەغلۇپ بولدى";
    public static string LookupString3997() => "声卡驱动安装失败或已取消";
    public static string LookupString3998() => "ئاۋاز كارتىسى قوزغاتقۇچىنى ئورنىتىش مەغلۇپ بولدى ياكى بىكار قىلىندى";
    // 音频页面：抖音音频中转、视频号直播音频、日志净化

    // 摄像头助手、虚拟摄像头

    // 视频处理

    // 抖音视频下载、环境检测
    public static string Empty() => "";
    public static string DotMp4() => ".mp4";
    public static string DotMov() => ".mov";
    public static string DotM4v() => ".m4v";
    public static string DotWebm() => ".webm";
    public static string LazyString429() => ".";
    public static string LazyString605() => "--:--";
    public static string Gdu05() => @"hh\:mm\:ss";
    public static string VideoInfoSeparator() => " · ";
    public static string SaveFilterOpen() => " (*";
    public static string SaveFilterMiddle() => ")|*";
    public static string SaveFilterClose() => "|";
    public static string DouyinDefaultFileName() => "douyin_video";
    public static string SuperAdminUsernameFallback() => "douyin_video";
    public static string SessionExpired() => "session_revoked";
    public static string AccountDisabledReason() => "disabled";
    public static string Ready() => "就绪";
    public static string Ready_UG() => "تەييار";
    public static string DouyinVideoPageTitle() => "抖音视频下载";
    public static string DouyinVideoPageTitle_UG() => "دوۋيىن سىنى چۈشۈرۈش";
    public static string DouyinVideoPageSubtitle() => "粘贴分享链接，解析并保存视频";
    public static string DouyinVideoPageSubtitle_UG() => "ھەمبەھىر ئۇلانمىسىنى چاپلاپ، سىننى تەھلىل قىلىپ ساقلاڭ";
    public static string DouyinLinkLabel() => "分享链接";
    public static string DouyinLinkLabel_UG() => "ھەمبەھىر ئۇلانمىسى";
    public static string DouyinLinkHint() => "粘贴抖音分享文本或链接";
    public static string DouyinLinkHint_UG() => "دوۋيىن ھەمبەھىر تېكىستى ياكى ئۇلانمىسىنى چاپلاڭ";
    public static string DouyinSaveFolderLabel() => "保存目录";
    public static string DouyinSaveFolderLabel_UG() => "ساقلاش مۇندەرىجىسى";
    public static string ScreenRecordSaveFolderUnset() => "未设置保存目录";
    public static string ScreenRecordSaveFolderUnset_UG() => "ساقلاش مۇندەرىجىسى تەڭشەلمىگەن";
    public static string DouyinSelectFolderTip() => "选择保存目录";
    public static string DouyinSelectFolderTip_UG() => "ساقلاش مۇندەرىجىسىنى تاللاش";
    public static string DouyinResolving() => "解析中…";
    public static string DouyinResolving_UG() => "تەھلىل قىلىنىۋاتىدۇ…";
    public static string DouyinResolveButton() => "解析";
    public static string DouyinResolveButton_UG() => "تەھلىل قىلىش";
    public static string DouyinDownloading() => "下载中";
    public static string DouyinDownloading_UG() => "چۈشۈرۈۋاتىدۇ";
    public static string DouyinDownloadButton() => "下载视频";
    public static string DouyinDownloadButton_UG() => "سىننى چۈشۈرۈش";
    public static string DouyinPreviewTitle() => "视频预览";
    public static string DouyinPreviewTitle_UG() => "سىننى ئالدىن كۆرۈش";
    public static string DouyinEmptyPreview() => "解析后在此预览";
    public static string DouyinEmptyPreview_UG() => "تەھلىل قىلىنغاندىن كېيىن بۇ يەردە كۆرسىتىلىدۇ";
    public static string DouyinPreviewUnsupported() => "该格式无法预览";
    public static string DouyinPreviewUnsupported_UG() => "بۇ فورماتنى ئالدىن كۆرگىلى بولمايدۇ";
    public static string LazyString669() => "全屏";
    public static string DesktopPreview_FullScreen_UG() => "پۈتۈن ئېكران";
    public static string LazyString671() => "退出全屏";
    public static string LazyString672() => "پۈتۈن ئېكراندىن چىقىش";
    public static string DouyinMute() => "静音";
    public static string DouyinMute_UG() => "ئاۋازسىز";
    public static string DouyinPlay() => "播放";
    public static string DouyinPlay_UG() => "قويۇش";
    public static string Unknown() => "未知";
    public static string Unknown_UG() => "نامەلۇم";
    public static string Notice() => "提示";
    public static string Notice_UG() => "ئەسكەرتىش";
    public static string NotLoggedIn() => "请先登录";
    public static string NotLoggedIn_UG() => "ئالدى بىلەن كىرىڭ";
    public static string DouyinResolveStarted() => "正在解析…";
    public static string DouyinResolveStarted_UG() => "تەھلىل قىلىنىۋاتىدۇ…";
    public static string DouyinResolveFailed() => "解析失败";
    public static string DouyinResolveFailed_UG() => "تەھلىل قىلىش مەغلۇپ بولدى";
    public static string DouyinUntitled() => "未命名视频";
    public static string DouyinUntitled_UG() => "نامسىز سىن";
    public static string DouyinParsingFinished() => "解析完成";
    public static string DouyinParsingFinished_UG() => "تەھلىل قىلىش تاماملاندى";
    public static string DouyinResolveCancelled() => "已取消解析";
    public static string DouyinResolveCancelled_UG() => "تەھلىل قىلىش بىكار قىلىندى";
    public static string DouyinResolveException() => "解析出错：";
    public static string DouyinResolveException_UG() => "تەھلىل قىلىشتا خاتالىق كۆرۈلدى: ";
    public static string DouyinSaveTitle() => "保存视频";
    public static string DouyinSaveTitle_UG() => "سىننى ساقلاش";
    public static string DouyinSaveVideoFilter() => "视频文件";
    public static string DouyinSaveVideoFilter_UG() => "سىن ھۆججىتى";
    public static string DouyinSaveAllFilter() => "所有文件";
    public static string DouyinSaveAllFilter_UG() => "بارلىق ھۆججەتلەر";
    public static string DouyinDownloadStarted() => "开始下载…";
    public static string DouyinDownloadStarted_UG() => "چۈشۈرۈش باشلاندى…";
    public static string DouyinDownloadFinished() => "下载完成";
    public static string DouyinDownloadFinished_UG() => "چۈشۈرۈش تاماملاندى";
    public static string AlertSuccess() => "成功";
    public static string AlertSuccess_UG() => "مۇۋەپپەقىيەتلىك";
    public static string DouyinFileSaved() => "已保存到：";
    public static string DouyinFileSaved_UG() => "ساقلانغان ئورنى: ";
    public static string DouyinDownloadCancelled() => "已取消下载";
    public static string DouyinDownloadCancelled_UG() => "چۈشۈرۈش بىكار قىلىندى";
    public static string DouyinDownloadFailed() => "下载失败：";
    public static string DouyinDownloadFailed_UG() => "چۈشۈرۈش مەغلۇپ بولدى: ";

    // 首页、账户、会员中心、设置

    // 主界面
}

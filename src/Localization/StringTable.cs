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
    public static string aan() => "Hz/";
    public static string aaO() => "bit/";
    public static string aao() => "ch/";
    public static string Oo() => " | ";

    // 音频引擎：背景音乐与音效链（BgmSampleProvider、StereoEffectChain、LevelMeterProvider）
    public static string DiagReadCalls() => "读取 ";
    public static string DiagShortReads() => "，欠载 ";
    public static string DiagShortMilliseconds() => "，欠载 ms ";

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
}

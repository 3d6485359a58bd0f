namespace App.Audio;

/// <summary>抖音音频中转的输出格式。</summary>
public enum Choice
{
    /// <summary>兼容模式（V1）：44.1 kHz 16 位单声道，自动增益。</summary>
    Compatible = 0,

    /// <summary>高保真模式（V2）：48 kHz 32 位浮点单声道，低延迟。</summary>
    HighFidelity = 1
}

/// <summary>音频启动所处的阶段；启动失败时随异常一起交给页面。</summary>
public enum Grade
{
    /// <summary>未细分（调用方的默认值）。</summary>
    Unspecified = 0,

    /// <summary>查找虚拟声卡输出设备。</summary>
    Device = 1,

    /// <summary>建立音频引擎（录音器、音效链、原生组件）。</summary>
    Engine = 2,

    /// <summary>启动麦克风采集。</summary>
    Capture = 3,

    /// <summary>启动声卡输出。</summary>
    Output = 4
}

/// <summary>直播导播送往虚拟声卡的左右声道分配。</summary>
public enum Level
{
    /// <summary>左右输出：两个声道都送左路。</summary>
    SamePhase = 0,

    /// <summary>只输出左：右声道静音。</summary>
    LeftOnly = 1,

    /// <summary>只输出右：左声道静音。</summary>
    RightOnly = 2,

    /// <summary>差分输出：左路与右路（反相后路）各占一个声道。</summary>
    InvertedReference = 3
}

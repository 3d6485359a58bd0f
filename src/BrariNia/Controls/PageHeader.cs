using System.Windows.Controls;

namespace BrariNia.Controls;

/// <summary>页面顶部的标题栏：显示页面放入的标题与状态内容，全屏预览时由页面隐藏。</summary>
public sealed class PageHeader : ContentControl;

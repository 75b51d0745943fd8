/*
 * Code-behind for a screen-capture settings panel. Most control handlers copy their value into the
 * view model's Config, then call RequestSave and UpdateFfmpegPreview. The constructor installs a
 * new ScreenCaptureViewModel as DataContext, so each handler checks DataContext's type and skips
 * its Config write when the check fails. The two pick buttons open a WindowPickerDialog modally
 * and, once it closes, fill the text boxes, switch TargetCombo and write the target values into
 * Config. The refresh buttons re-enumerate monitors or audio devices through the view model and
 * rebind the combos. The visibility of panels and hints is set directly in code, not through
 * bindings.
 */
using System;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using LantaNix.Core.Services;
using LantaNix.Core.Services.SystemCapabilityDetectService;
using LantaNix.MediaCapture.ScreenCapture;
using LantaNix.MediaCapture.ScreenCapture.Interface;
using LantaNix.Modules.BuiltIn.MediaCore;
using CoreMediaService = LantaNix.Core.Services.MediaToolchainService;
using LantaNix.Modules.BuiltIn.ScreenCapture;
using LantaNix.Modules.Sdk.Dependency;
using LantaNix.Modules.Sdk.Module;
using LantaNix.UI.ViewModels.Components;
using ModulesMediaService = LantaNix.Modules.BuiltIn.MediaCore.MediaToolchainService;
using LantaNix.UI.Helpers;

namespace LantaNix.UI.Views.Components.Modules;

public partial class ScreenCaptureView : UserControl
{
    public ScreenCaptureView()
    {
        InitializeComponent();
        // DataContext is set after InitializeComponent, so any handler that runs before this line
        // finds no ScreenCaptureViewModel and skips its Config write.
        DataContext = new ScreenCaptureViewModel();
    }

    /// <summary>整个窗口截图：WindowTitleBox 绑定到目标进程名和 PID</summary>
    private async void PickWindowBtn_Click(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;

        // ShowDialog is awaited, so GetResult is read only after the dialog has closed.
        var dlg = new WindowPickerDialog(ScreenCaptureTarget.Window, "WindowPanel");
        await dlg.ShowDialog(top);

        var result = dlg.GetResult();
        // A cancelled or incomplete pick leaves the view and Config untouched; a window pick also
        // needs a Position and a Size, even though only WindowTitle is used afterwards.
        if (result == null || result is not { Position: not null, Size: not null }) return;

        WindowTitleBox.Text= result.WindowTitle;
        // Index 2 is treated as the window entry. If the index changes,
        // TargetCombo_SelectionChanged runs here and sets Config.Target and requests a save before
        // WindowTitle is written to Config below.
        TargetCombo.SelectedIndex = 2;

        // 更新 ViewModel.Config，确保保存到模块列表时使用最新值
        if (DataContext is ScreenCaptureViewModel vm)
        {
            vm.Config.Target = ScreenCaptureTarget.Window;
            vm.Config.WindowTitle = result.WindowTitle;
        }

    }

    /// <summary>区域截图：自动填充 X/Y/W/H，并切换到区域截图</summary>
    private async void PickRegionBtn_Click(object? sender, RoutedEventArgs e)
    {
        var top = TopLevel.GetTopLevel(this);
        if (top == null) return;

        var dlg = new WindowPickerDialog(ScreenCaptureTarget.Region, "RegionPanel");
        await dlg.ShowDialog(top);

        var result = dlg.GetResult();
        if (result == null || result is not { Position: not null, Size: not null }) return;

        // 自动切换到区域截图并填入坐标
        TargetCombo.SelectedIndex = 3;
        // The int casts truncate toward zero, so an X of 120.7 becomes 120.
        RegionXBox.Text = ((int)result.Position.Value.X).ToString();
        RegionYBox.Text = ((int)result.Position.Value.Y).ToString();
        RegionWBox.Text = ((int)result.Size.Value.W).ToString();
        RegionHBox.Text = ((int)result.Size.Value.H).ToString();
        
        // 更新 ViewModel.Config
        if (DataContext is ScreenCaptureViewModel vm)
        {
            vm.Config.Target = ScreenCaptureTarget.Region;
            // These are the same truncating casts as the text boxes use, so the boxes and Config
            // hold identical numbers.
            vm.Config.RegionX= (int)result.Position.Value.X;
            vm.Config.RegionY= (int)result.Position.Value.Y;
            vm.Config.RegionW= (int)result.Size.Value.W;
            vm.Config.RegionH= (int)result.Size.Value.H;
        }

    }
    
    /// <summary>
    /// 控件显示状态切换
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void TargetCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Only the four known tags change panel visibility. "desktop" hides all three panels, and
        // any other tag leaves them as they were.
        var tag = (TargetCombo.SelectedItem as ComboBoxItem)?.Tag as string;
        if (tag is "desktop" or "monitor" or "window" or "region")
        {
            WindowPanel.IsVisible = (tag is "window");
            MonitorPanel.IsVisible = (tag is "monitor");
            RegionPanel.IsVisible = (tag is "region");
        }
        
        if (DataContext is ScreenCaptureViewModel vm)
        {
            // The parse ignores case, so the tag "region" maps to ScreenCaptureTarget.Region. A
            // null Tag throws InvalidOperationException, and a tag that matches no enum name
            // throws ArgumentException.
            vm.Config.Target =
                Enum.Parse<ScreenCaptureTarget>(((ComboBoxItem)TargetCombo.SelectedItem!).Tag?.ToString() ??
                                                throw new InvalidOperationException(), true);
        }

        UpdateFfmpegPreview();
        RequestSave();
    }

    private void EngineCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
            // Config stores the selected index itself, which is -1 when nothing is selected.
            vm.Config.AvailableEngines = EngineCombo.SelectedIndex;
        }
        UpdateFfmpegPreview();
        RequestSave();
    }

    private void SoftwarePathBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        UpdateFfmpegPreview();
        RequestSave();
    }

    private void BrowseSoftwareBtn_Click(object? sender, RoutedEventArgs e)
    {
    }

    private void DrawMouseCheck_Changed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
            // IsChecked is a nullable bool, and the cast throws if it is null (an indeterminate
            // state).
            vm.Config.DrawMouse = (bool)DrawMouseCheck.IsChecked!;
        }
        RequestSave();
    }

    private void FramerateBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        RequestSave();
        UpdateFfmpegPreview();
    }
    
    private void MonitorCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        RequestSave();
        UpdateFfmpegPreview();
    }

    /// <summary>
    /// 刷新显示器列表（从硬件重新枚举）
    /// </summary>
    private void RefreshMonitorsBtn_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ScreenCaptureViewModel vm) return;

        // The saved Config.MonitorIndex is copied into the view model before the combo is rebuilt
        // from it.
        vm.MonitorIndex = vm.Config.MonitorIndex;

        vm.ApplyMonitorsToCombo(MonitorCombo);
        RequestSave();
    }
    
    private void WindowTitleBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        RequestSave();
        UpdateFfmpegPreview();
    }
    
    private void RegionBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        RequestSave();
        UpdateFfmpegPreview();
    }

    private void ShowBorderCheck_Changed(object? sender, RoutedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
           vm.Config.RegionBorder = (bool)ShowBorderCheck.IsChecked!;
        }
        
        RequestSave();
        UpdateFfmpegPreview();
    }

    private void AudioDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
            // as string yields null when nothing is selected or the value is not a string.
            vm.SelectedAudioDeviceName = AudioDeviceCombo.SelectedValue as string;
            UpdateAudioLoopbackHints(vm);
        }
        
        RequestSave();
        UpdateFfmpegPreview();
    }

    private void AudioDevice2Combo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
            vm.SelectedAudioDevice2Name = AudioDevice2Combo.SelectedValue as string;
            UpdateAudioLoopbackHints(vm);
        }
        
        RequestSave();
        UpdateFfmpegPreview();
        
    }

    ///音频设备刷新（重新枚举）
    private void RefreshDevicesBtn_Click(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ScreenCaptureViewModel vm) return;
        
        // Both the view model list and Config's list are cleared, so entries from the previous
        // enumeration are dropped from both before UpdateAudioDevices runs.
        vm.AudioDevices.Clear();
        vm.Config.AudioDevices.Clear();
        vm.UpdateAudioDevices();
        // The selections come from the view model after enumeration and are then pushed into the
        // combos.
        vm.SelectedAudioDeviceName = vm.SelectedAudioDeviceNameInCombo;
        vm.SelectedAudioDevice2Name = vm.SelectedAudioDevice2NameInCombo;
        
        // ItemsSource is assigned before SelectedValue, so the value is matched against the new
        // list. Both combos share one collection.
        AudioDeviceCombo.ItemsSource = vm.AudioDevices;
        AudioDeviceCombo.SelectedValue = vm.SelectedAudioDeviceName;
        AudioDevice2Combo.ItemsSource = vm.AudioDevices;
        AudioDevice2Combo.SelectedValue = vm.SelectedAudioDevice2Name;
        // Loopback status is recomputed after rebinding, then the hint is refreshed from it.
        vm.UpdateAudioDeviceLoopbackStatus();
        UpdateAudioLoopbackHints(vm);
        RequestSave();
    }

    /// <summary>
    /// 在 UI 层（而非 ViewModel）直接通过 TextBlock 做样式操作，
    /// 不依赖数据绑定/属性变更通知是否触发（规避框架层问题）
    /// </summary>
    private void UpdateAudioLoopbackHints(ScreenCaptureViewModel vm)
    {
        // The guard checks DataContext's type, but the flag below is read from the vm argument.
        if (DataContext is not ScreenCaptureViewModel) return;

        var hintVisible = vm.HasAudioWithNoLoopback;

        // LoopbackHint is null-checked before it is used.
        if (LoopbackHint != null)
        {
            LoopbackHint.IsVisible = hintVisible;
        }
    }

    private void VideoCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
            // The parse uses the item's Content text, not its Tag, and is case-sensitive, so the
            // displayed text must exactly equal an enum name.
            vm.Config.VideoCodec =
                Enum.Parse<VideoCodecEnum>(((ComboBoxItem)VideoCodecCombo.SelectedItem!).Content?.ToString() ??
                                           throw new InvalidOperationException());

            // Only the two software codecs, Libx264 and Libx265, hide the device panel; every
            // other codec shows it.
            var shouldShowDevicePanel = vm.Config.VideoCodec is not (VideoCodecEnum.Libx264 or VideoCodecEnum.Libx265);
            if (EncoderDevicePanel != null)
                EncoderDevicePanel.IsVisible = shouldShowDevicePanel;
        }

        RequestSave();
        UpdateFfmpegPreview();
    }

    private void EncoderDeviceCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
            // This is null when no encoder device is selected.
            vm.Config.EncoderDeviceName = EncoderDeviceCombo.SelectedValue as string;
        }

        RequestSave();
        UpdateFfmpegPreview();
    }

    private void AudioCodecCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (DataContext is ScreenCaptureViewModel vm)
        {
            // As with the video codec, the Content text must exactly match an AudioCodecEnum name,
            // or the parse throws.
            vm.Config.AudioCodec = Enum.Parse<AudioCodecEnum>(((ComboBoxItem)AudioCodecCombo.SelectedItem!).Content?.ToString()??throw new InvalidOperationException());
        }

        RequestSave();
        UpdateFfmpegPreview();
    }

    private void OutputUrlBox_LostFocus(object? sender, RoutedEventArgs e)
    {
        RequestSave();
        UpdateFfmpegPreview();
    }


    /// <summary>
    /// 刷新回环提示与编码器设备面板的显隐
    /// </summary>
    private void UpdateFfmpegPreview()
    {
        // Only visibility is updated here. The codec check is repeated so the device panel follows
        // Config even when this runs from handlers that did not change the codec.
        if (DataContext is ScreenCaptureViewModel vm )
        {
            UpdateAudioLoopbackHints(vm);
            // 控制编码器设备面板显隐
            var hwCodec = vm.Config.VideoCodec is not (VideoCodecEnum.Libx264 or VideoCodecEnum.Libx265);
            if (EncoderDevicePanel != null) EncoderDevicePanel.IsVisible = hwCodec;
        }

    }
}

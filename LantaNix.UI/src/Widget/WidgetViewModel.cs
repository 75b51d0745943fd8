using System.Collections.Specialized;
using CommunityToolkit.Mvvm.ComponentModel;
using LantaNix.Modules.Sdk;

namespace LantaNix.UI.Widget;

/// <summary>
/// Design-only live: 로비 OnTick 위에서 <see cref="ModuleModel"/> 을 읽기 전용으로 투영한다.
/// 어떤 값도 쓰지 않으므로 송출 동작은 미리보기 토글과 무관하다.
/// </summary>
public sealed partial class WidgetViewModel : ObservableObject
{
    private readonly System.Collections.ObjectModel.ObservableCollection<ModuleModel> _modules;

    public System.Collections.ObjectModel.ObservableCollection<WidgetRow> Rows { get; } = [];

    [ObservableProperty] private int _runningCount;
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _problemCount;
    [ObservableProperty] private string _totalBitrateText = "";  // 단위가 붙은 합계(kbps·Mbps 전환)
    [ObservableProperty] private string _overallStatus = "stopped"; // active | stopped | restarting
    // 슬림 기본: 스파크라인은 선택(WidgetPreferences). 접는 토글은 항상 노출로 보상한다.
    [ObservableProperty] private bool _showOnlyProblems;
    [ObservableProperty] private bool _showSparkline = true;
    [ObservableProperty] private bool _isExpanded = true;      // 런타임 전용 — 재실행마다 펼침
    [ObservableProperty] private bool _autoExpandOnProblem = true;

    public WidgetViewModel(System.Collections.ObjectModel.ObservableCollection<ModuleModel> modules)
    {
        _modules = modules;
        _modules.CollectionChanged += OnModulesChanged;
        Rebuild();
    }

    // N/M — 비그룹 모듈만. 그룹 행은 자식을 세지 않는다(이중 집계 방지).
    public string CountText => $"{RunningCount}/{TotalCount}";

    // 문제 모듈 ≥ 1 일 때만 솟는다 — 평소엔 위젯이 "조용"하다.
    public bool HasProblem => ProblemCount > 0;

    partial void OnRunningCountChanged(int value) => OnPropertyChanged(nameof(CountText));

    partial void OnTotalCountChanged(int value) => OnPropertyChanged(nameof(CountText));

    partial void OnProblemCountChanged(int value) => OnPropertyChanged(nameof(HasProblem));

    partial void OnShowOnlyProblemsChanged(bool value) => Rebuild();

    partial void OnShowSparklineChanged(bool value)
    {
        foreach (var row in Rows)
        {
            // Group rows never show a sparkline, whatever the toggle says.
            row.ShowSpark = value && !row.IsGroup;
        }
    }

    // ── 틱 갱신 (로비 OnTick 이 호출) ──────────────────

    public void Tick()
    {
        // The signature changes whenever a module's status moves it in or out of the problems
        // filter, so a plain status change can rebuild rows while the filter is on.
        if (BuildSignature() != _rowsSignature)
        {
            Rebuild();
        }

        foreach (var row in Rows)
        {
            row.RefreshDerived();
            // This is reapplied on every tick so that rows created since the last toggle also
            // follow ShowSparkline.
            row.ShowSpark = ShowSparkline && !row.IsGroup;  // 그룹은 그릴 비트레이트가 없다
            if (ShowSparkline)
            {
                row.PushSample();
            }

            if (row.IsGroup)
            {
                // Progress is rebuilt on every tick because member states change without a
                // rebuild.
                row.GroupProgress = BuildGroupProgress(row.Module.Id);
            }
        }

        RecomputeAggregates();
    }

    private void OnModulesChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    // ── 집계 ───────────────────────────────────────────

    private void RecomputeAggregates()
    {
        int total = 0, running = 0, problems = 0;
        double bitrate = 0;
        bool anyDegraded = false;

        // Groups are skipped here, so totals and bitrate count each member module once.
        foreach (var module in _modules)
        {
            if (module.IsGroup)
            {
                continue;
            }

            total++;
            if (module.IsRunning)
            {
                running++;
                // Only running modules add to the bitrate. A stopped module's CurrentBitrate is
                // ignored.
                bitrate += module.CurrentBitrate;
            }

            if (module.Status is "restarting" or "stoping" || module.IsOnBackup)
            {
                problems++;
                anyDegraded = true;
            }
        }

        TotalCount = total;
        RunningCount = running;
        ProblemCount = problems;
        TotalBitrateText = FormatBitrate(bitrate);
        OverallStatus = ResolveOverallStatus(total, running, anyDegraded);
    }

    /// <summary>
    /// 종합 상태: 하나라도 degraded 면 restarting, 송출 중이면 active, 전부 꺼지면 stopped.
    /// 모듈이 없으면 "stopped" 다.
    /// </summary>
    internal static string ResolveOverallStatus(int total, int running, bool anyDegraded)
    {
        if (anyDegraded)
        {
            return "restarting";
        }
        // For example, (3, 0, false) gives "stopped", (3, 1, false) gives "active", and (0, 0,
        // false) gives "stopped".
        return total > 0 && running > 0 ? "active" : "stopped";
    }

    /// <summary>kbps 입력 → 단위가 붙은 합계 (kbits 가 0 이하이면 빈 문자열).</summary>
    internal static string FormatBitrate(double kbits) =>
        kbits <= 0
            ? ""
            : kbits < 1000
                ? string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{kbits:F0} kbps")
                : string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{kbits / 1000:F1} Mbps");

    // ── 행 재생성 (모듈·구성·접기 토글 시) ──────────────

    /// <summary>
    /// 보이는 행 집합과 순서의 서명 — 이것이 바뀔 때만 Rebuild 한다.
    /// 기존 행은 가능하면 재사용한다.</summary>
    private string _rowsSignature = "";

    private void Rebuild()
    {
        // Module Ids must be unique. A repeated Id among the current rows makes ToDictionary
        // throw.
        var byId = Rows.ToDictionary(r => r.Module.Id, r => r);
        var next = new List<WidgetRow>();

        foreach (var module in _modules)
        {
            if (module.IsGroup)
            {
                var children = _modules
                    .Where(m => !m.IsGroup && m.GroupId == module.Id)
                    .Where(IsVisible)
                    .ToList();

                // With the filter off, a group gets a header row even if it has no children. With
                // the filter on, a group with no visible children is dropped entirely.
                if (children.Count == 0 && ShowOnlyProblems)
                {
                    continue;
                }

                next.Add(Reuse(byId, module, 0));
                next.AddRange(children.Select(c => Reuse(byId, c, 1)));
            }
            else if (string.IsNullOrEmpty(module.GroupId) && IsVisible(module))
            {
                next.Add(Reuse(byId, module, 0));
            }
        }

        // Rows are cleared and refilled in module order, so the on-screen order always follows
        // _modules. Group headers come first, followed by their children.
        Rows.Clear();
        foreach (var r in next)
        {
            r.ShowSpark = ShowSparkline && !r.IsGroup;
            Rows.Add(r);
        }
        // The signature is taken after Rows is filled, so the next Tick compares against exactly
        // what is shown.
        _rowsSignature = BuildSignature();
        OnPropertyChanged(nameof(IsEmpty)); // Rows 는 상수 프로퍼티 — 바인딩이 이 신호로만 레이아웃을 뒤집는다
        RecomputeAggregates();
    }

    public bool IsEmpty => Rows.Count == 0;

    private static WidgetRow Reuse(
        IReadOnlyDictionary<string, WidgetRow> existing, ModuleModel module, int depth) =>
        existing.TryGetValue(module.Id, out var r) && r.Depth == depth ? r : new(module, depth);

    // 토글이 "문제인가"의 단일 정의 — 행 필터와 행 서명이 이 조건을 공유해야 Rebuild 가
    // 드롭되지 않는 행을 재생성하지 않는다. 송출 중(active) 모듈만 숨기고,
    // restarting/stoping 과 정지(stopped) 모듈은 운영자에게 보여야 한다.
    private bool IsVisible(ModuleModel module) =>
        !ShowOnlyProblems || module.Status != "active";

    private string BuildGroupProgress(string groupId)
    {
        int total = 0, running = 0;
        foreach (var module in _modules)
        {
            if (module.IsGroup || module.GroupId != groupId)
            {
                continue;
            }
            total++;
            if (module.IsRunning)
            {
                running++;
            }
        }
        // For example, 2 running out of 3 members gives "2/3". A group with no members gives "".
        return total == 0 ? "" : $"{running}/{total}";
    }

    // 노출에 영향을 주는 것만 섞는다 — 상태·비트레이트가 매 틱 바뀌어도 행은 그대로 둔다.
    private string BuildSignature()
    {
        var keys = new List<string>();
        foreach (var module in _modules)
        {
            if (module.IsGroup)
            {
                var childIds = _modules
                    .Where(m => !m.IsGroup && m.GroupId == module.Id)
                    .Where(IsVisible)
                    .Select(m => m.Id)
                    .ToList();
                if (childIds.Count == 0 && ShowOnlyProblems)
                {
                    continue;
                }
                keys.Add(module.Id);
                keys.AddRange(childIds);
            }
            else if (string.IsNullOrEmpty(module.GroupId) && IsVisible(module))
            {
                keys.Add(module.Id);
            }
        }
        return string.Join("|", keys);
    }

    /// <summary>
    /// The handler keeps this instance reachable from the shared collection. Call Detach when the
    /// widget is discarded.
    /// </summary>
    public void Detach() => _modules.CollectionChanged -= OnModulesChanged;
}

/*
 * Shows a help window that lists the placeholder tokens a Word report template can contain, split
 * into per-photo page tokens and summary-cover tokens. The constructor loads the XAML, binds the
 * fixed section list from BuildSections, and waits for Loaded to size the window and give keyboard
 * focus to the scroll viewer. The title bar handler lets the user drag the window, and the close
 * button ends the dialog with a true result. The two records at the end hold the text that the
 * items control displays.
 */
namespace AlraTia.App;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

/// <summary>
/// Word 보고서 템플릿에 입력할 수 있는 로케이터 목록을 보여주는 안내창입니다.
/// </summary>
public partial class LocatorGuideDialog : Window
{
    /// <summary>
    /// 안내창 내용을 구성하고 그 크기와 위치를 적용합니다.
    /// </summary>
    public LocatorGuideDialog()
    {
        InitializeComponent();
        // The list is built anew for each dialog and never changed afterwards, so plain read-only
        // lists are enough and no change notification is needed.
        SectionsItemsControl.ItemsSource = BuildSections();
        // Sizing and focus wait until Loaded, when the window has been laid out and its visual
        // tree exists.
        Loaded += (_, _) =>
        {
            DialogWindowLayout.FitToOwner(this);
            // Focus() sets logical focus and Keyboard.Focus sets keyboard focus, so the arrow and
            // page keys scroll the guide without a click first.
            GuideScrollViewer.Focus();
            Keyboard.Focus(GuideScrollViewer);
        };
    }

    /// <summary>
    /// Word 양식용 로케이터와 갑지 로케이터를 화면 표시용 구분으로 만듭니다.
    /// </summary>
    private static IReadOnlyList<LocatorGuideSection> BuildSections()
    {
        // Entries appear in this order on screen; {{LOCATION}} is listed in both sections because
        // the page form and the cover form are separate templates. For RATIO, 10 photos with 7
        // passes give (10−7)÷10×100 = 30.
        return
        [
            new LocatorGuideSection(
                "개별 열화상 보고서",
                "사진 한 장마다 만들어지는 보고서 페이지에서 사용하는 로케이터입니다.",
                [
                    new LocatorGuideItem("{{DATE}}", "측정일자. 연·월·일을 포함한 ‘2025년 08월 12일’ 형식으로 입력됩니다."),
                    new LocatorGuideItem("{{LOCATION}}", "수용가명. 프로젝트 및 보고서의 ‘수용가명’ 입력값입니다."),
                    new LocatorGuideItem("{{NAME}}", "측정대상 명칭. 측정 목록에서 사진별로 입력한 대상명입니다."),
                    new LocatorGuideItem("{{TEMP}}", "대기온도. 27.7처럼 소수점 첫째 자리의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{DIFF}}", "스팟 최고온도−최저온도. 스팟이 2개 이상일 때 0.0 형식의 숫자로 입력됩니다."),
                    new LocatorGuideItem("{{BOXDIFF}}", "박스 내부 최고온도−최저온도. 0.0 형식의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{THERMAL}}", "편집된 열화상 이미지. 전용 Word 표 셀에 단독 배치하며 해당 셀 내용 전체가 이미지로 교체됩니다."),
                    new LocatorGuideItem("{{REAL}}", "실화상 이미지. 전용 Word 표 셀에 단독 배치하며, 실화상이 없으면 ‘(이미지 없음)’으로 교체됩니다."),
                    new LocatorGuideItem("{{MAX}}", "박스 내부 최고온도. 0.0 형식의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{MIN}}", "박스 내부 최저온도. 0.0 형식의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{AVG}}", "박스 내부 평균온도. 0.0 형식의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{SP1}}", "첫 번째 스팟 온도. 0.0 형식의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{SP2}}", "두 번째 스팟 온도. 0.0 형식의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{SP3}}", "세 번째 스팟 온도. 0.0 형식의 숫자만 입력됩니다."),
                    new LocatorGuideItem("{{RESULT}}", "해당 사진의 판정 및 의견. 프로그램에서 직접 수정한 내용도 그대로 입력됩니다.")
                ]),
            new LocatorGuideSection(
                "갑지(요약 표지)",
                "‘갑지 포함’을 선택했을 때 보고서 앞부분에 병합되는 갑지 양식용 로케이터입니다.",
                [
                    new LocatorGuideItem("{{LOCATION}}", "수용가명. 프로젝트 및 보고서의 ‘수용가명’ 입력값입니다."),
                    new LocatorGuideItem("{{MANAGER}}", "점검자명. 프로젝트 및 보고서의 ‘점검자’ 입력값입니다."),
                    new LocatorGuideItem("{{YEAR}}", "첫 번째 보고서 사진의 측정연도. 2025처럼 네 자리 숫자로 입력됩니다."),
                    new LocatorGuideItem("{{MONTH}}", "첫 번째 보고서 사진의 측정월. 1~12의 숫자로 입력됩니다."),
                    new LocatorGuideItem("{{TOTAL}}", "전체 측정 사진 수입니다."),
                    new LocatorGuideItem("{{PASS}}", "적합 판정 사진 수입니다."),
                    new LocatorGuideItem("{{NG}}", "요주의 판정 사진 수입니다."),
                    new LocatorGuideItem("{{NC}}", "부적합 판정 사진 수입니다."),
                    new LocatorGuideItem("{{RATIO}}", "비적합률: (전체−적합)÷전체×100. 최대 소수점 첫째 자리의 숫자만 입력되므로 % 기호는 양식에 직접 적어주세요.")
                ])
        ];
    }

    /// <summary>
    /// 제목 표시줄을 눌렀을 때 안내창을 끌 수 있도록 처리합니다.
    /// </summary>
    private void TitleBar_OnMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so the check keeps other buttons from
        // reaching it.
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    /// <summary>
    /// 닫기 버튼을 누르면 안내창을 닫습니다.
    /// </summary>
    private void Close_OnClick(object sender, RoutedEventArgs e)
    {
        // For a window opened with ShowDialog, setting DialogResult closes it and makes ShowDialog
        // return true.
        DialogResult = true;
    }
}

public sealed record LocatorGuideSection(
    string Title,
    string Subtitle,
    IReadOnlyList<LocatorGuideItem> Items);

/// <summary>
/// Token is the exact text, braces included, that goes into the template.
/// </summary>
public sealed record LocatorGuideItem(string Token, string Description);

/*
 * Builds a modal advanced-settings dialog entirely in code. It preloads its radio buttons and
 * vision-model list from the passed AdvancedOptions, and writes a new AdvancedOptions back only
 * when the save button is pressed. GroupName keeps three radio groups apart: search mode,
 * compression mode and summary prompt. A local Sync routine enables the prompt choices only when
 * client summaries are chosen or the model is not GPT; it runs at the end of construction and
 * whenever a compression button is checked. Callers read Options after ShowDialog returns true,
 * and closing any other way leaves the passed object in place.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RenteVik.Next.Domain;

namespace RenteVik.Configurator;
public sealed class AdvancedWindow:Window
{
    /// <summary>
    /// The first two buttons form the compression group and the last three the prompt group; their
    /// GroupName is assigned in the constructor, not here.
    /// </summary>
    readonly RadioButton automatic=new() {Content="自动选择（推荐）"},client=new() {Content="使用客户端摘要"},native=new() {Content="Codex 默认"},enhanced=new() {Content="增强交接"},longTask=new() {Content="长任务保真"};
    /// <summary>
    /// The search pair get their group here. If options.Search matches neither value, both stay
    /// unchecked until reset.
    /// </summary>
    readonly StackPanel promptPanel=new();readonly TextBlock explanation=new() {TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};readonly RadioButton nativeSearch=new() {Name="NativeSearch",GroupName="search",Content=new TextBlock() {Text="GPT 使用原生搜索，其他模型使用天屿搜索（默认）",TextWrapping=TextWrapping.Wrap}},zaldaraSearch=new() {Name="ZaldaraSearch",GroupName="search",Content="所有模型使用天屿搜索"};
    public AdvancedOptions Options{get;private set;}
    public AdvancedWindow(AdvancedOptions options,bool gpt,ProductModels? models=null){
        // Height is kept 40 below the work area so the dialog fits short screens; a work area 600
        // high gives 560 instead of 640.
        Options=options;Title="高级设置 · 天屿云链";Width=570;Height=640;MinWidth=440;MinHeight=430;MaxHeight=SystemParameters.WorkArea.Height;Height=Math.Min(640,MaxHeight-40);WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=new SolidColorBrush(Color.FromRgb(255,253,248));FontFamily=new FontFamily("Microsoft YaHei UI");
        // The theme must be merged before the FindResource calls for the Quiet and Primary button
        // styles below, or those lookups would throw.
        Resources.MergedDictionaries.Add(new ResourceDictionary {Source=new Uri("/RenteVik.Configurator;component/Theme.xaml",UriKind.Relative)});
        // Row 0 takes the remaining height for the scrolling content, and row 1 sizes to the
        // button bar so it stays visible however long the content grows.
        var root=new Grid {Margin=new Thickness(28)};root.RowDefinitions.Add(new RowDefinition());root.RowDefinitions.Add(new RowDefinition {Height=GridLength.Auto});Content=root;
        var panel=new StackPanel();root.Children.Add(new ScrollViewer {Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled});
        panel.Children.Add(new TextBlock {Text="高级设置",FontSize=25,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,0,0,9)});
        panel.Children.Add(new TextBlock {Text="大多数情况下，保留默认设置即可。",Margin=new Thickness(0,0,0,22)});
        panel.Children.Add(new TextBlock {Text="联网搜索",FontWeight=FontWeights.SemiBold,FontSize=15});
        panel.Children.Add(nativeSearch);panel.Children.Add(zaldaraSearch);nativeSearch.IsChecked=options.Search==SearchMode.NativeForGpt;zaldaraSearch.IsChecked=options.Search==SearchMode.ZaldaraOnly;
        panel.Children.Add(new TextBlock {Text="切换模型会保留此选择。若 GPT 线路不支持原生搜索，请手动选择全部使用天屿搜索并应用。不会自动切换或同时调用两种搜索。天屿搜索使用 Auto Key，按搜索用量计费。",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,8,0,0)});
        panel.Children.Add(new Border {Height=1,Background=new SolidColorBrush(Color.FromRgb(228,216,202)),Margin=new Thickness(0,19,0,19)});
        panel.Children.Add(new TextBlock {Text="压缩方式",FontWeight=FontWeights.SemiBold,FontSize=15});automatic.GroupName=client.GroupName="mode";panel.Children.Add(automatic);
        panel.Children.Add(new TextBlock {Text="GPT 使用远程压缩，其他模型使用默认客户端摘要。",FontSize=12,Margin=new Thickness(20,0,0,5)});panel.Children.Add(client);
        panel.Children.Add(new Border {Height=1,Background=new SolidColorBrush(Color.FromRgb(228,216,202)),Margin=new Thickness(0,19,0,19)});
        panel.Children.Add(new TextBlock {Text="摘要提示词",FontWeight=FontWeights.SemiBold,FontSize=15});
        panel.Children.Add(explanation);panel.Children.Add(promptPanel);
        foreach(var radio in new[] {native,enhanced,longTask}){radio.GroupName="prompt";promptPanel.Children.Add(radio);}
        panel.Children.Add(new TextBlock {Text="增强方案用于调整交接内容的组织方式，不保证摘要无遗漏。",FontSize=11,Margin=new Thickness(0,8,0,0)});
        panel.Children.Add(new Border {Height=1,Background=new SolidColorBrush(Color.FromRgb(228,216,202)),Margin=new Thickness(0,19,0,19)});
        panel.Children.Add(new TextBlock {Text="辅助视觉模型",FontWeight=FontWeights.SemiBold,FontSize=15});
        var vision=new ComboBox {ItemsSource=VisionModels.Choices(models,options.VisionModel),SelectedItem=options.VisionModel,Margin=new Thickness(0,10,0,8)};
        panel.Children.Add(vision);
        panel.Children.Add(new TextBlock {Text="默认 Qwen 3.8 Flash。无原生视觉能力的模型通过它查看附图和桌面截图；使用 Auto Key，按所选模型计费。切换主模型会保留此选择。其他选项的辅助视觉效果尚待实测。",TextWrapping=TextWrapping.Wrap,FontSize=12});
        var buttons=new Grid {Margin=new Thickness(0,22,0,0)};buttons.ColumnDefinitions.Add(new ColumnDefinition());buttons.ColumnDefinitions.Add(new ColumnDefinition {Width=GridLength.Auto});Grid.SetRow(buttons,1);root.Children.Add(buttons);
        var reset=new Button {Content="恢复默认",Style=(Style)FindResource("Quiet"),HorizontalAlignment=System.Windows.HorizontalAlignment.Left};buttons.Children.Add(reset);
        var save=new Button {Content="保存选择",Style=(Style)FindResource("Primary")};Grid.SetColumn(save,1);buttons.Children.Add(save);
        // The Checked handlers are attached only after these assignments, so preloading raises no
        // events and the final Sync call applies the combined state.
        automatic.IsChecked=!options.ClientSummary;client.IsChecked=options.ClientSummary;native.IsChecked=options.Prompt==SummaryPromptPreset.Native;enhanced.IsChecked=options.Prompt==SummaryPromptPreset.EnhancedV1;longTask.IsChecked=options.Prompt==SummaryPromptPreset.LongTaskV2;
        void Sync()
        {
            // For non-GPT models the prompt panel is always enabled; for GPT it is enabled only
            // while client summary is checked.
            promptPanel.IsEnabled=client.IsChecked==true||!gpt;
            explanation.Text=client.IsChecked==true||!gpt?"用于客户端压缩；选择适合你任务的摘要方案。":"当前 GPT 使用远程压缩。选择客户端摘要后，可以更换提示词。";
            // Returning to automatic forces the Native preset, so automatic mode is saved with
            // Native even if the options arrived with another prompt.
            if(automatic.IsChecked==true)native.IsChecked=true;
        }
        // Picking a non-native prompt switches to client summary, whose own handler then runs
        // Sync.
        automatic.Checked+=(_,_)=>Sync();client.Checked+=(_,_)=>Sync();enhanced.Checked+=(_,_)=>client.IsChecked=true;longTask.Checked+=(_,_)=>client.IsChecked=true;
        // Reset only restores the controls and saves nothing. Checking automatic runs Sync, which
        // also selects Native.
        reset.Click+=(_,_)=>{automatic.IsChecked=true;native.IsChecked=true;vision.SelectedItem=VisionModels.Default;nativeSearch.IsChecked=true;};
        // The prompt is chosen by priority: enhanced, then long task, otherwise Native. Setting
        // DialogResult closes the dialog and makes ShowDialog return true.
        save.Click+=(_,_)=>{Options=new AdvancedOptions(client.IsChecked==true,enhanced.IsChecked==true?SummaryPromptPreset.EnhancedV1:longTask.IsChecked==true?SummaryPromptPreset.LongTaskV2:SummaryPromptPreset.Native,(string?)vision.SelectedItem,zaldaraSearch.IsChecked==true?SearchMode.ZaldaraOnly:SearchMode.NativeForGpt);DialogResult=true;};
        Sync();
    }
}

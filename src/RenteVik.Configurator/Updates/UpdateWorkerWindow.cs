/*
 * Shows a small progress window that drives an update once it loads. Rollback mode restores the
 * old version through Planner. Otherwise it can recover first, then waits, commits and launches
 * the configurator, and falls back to recovery if that step throws. The working flag blocks
 * closing until a path ends.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace RenteVik.Configurator.Updates;

public sealed partial class UpdateWorkerWindow:Window
{
 /// <summary>
 /// While true, the Closing handler cancels every close attempt, so each exit path clears it first.
 /// </summary>
 private bool working=true;
 /// <summary>Ends a finished path: the window may close again, and closes.</summary>
 private void Finish(){ working=false;Close(); }
 public UpdateWorkerWindow(string task,bool recover,bool rollback=false)
 {
  Title="正在更新配置器 · elrinia";Width=460;Height=230;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=new SolidColorBrush(Color.FromRgb(255,253,248));
  var text=new TextBlock{Text="正在准备更新…",TextWrapping=TextWrapping.Wrap,FontSize=17,Margin=new Thickness(24),FontFamily=new FontFamily("Microsoft YaHei UI")};
  var panel=new StackPanel();panel.Children.Add(text);panel.Children.Add(new ProgressBar{IsIndeterminate=true,Height=10,Margin=new Thickness(24,0,24,20)});Content=panel;
  Closing+=(_,e)=>{ if(working) e.Cancel=true; };
  Loaded+=async(_,_)=>
  {
   var worker=new UpdateWorker();var progress=new Progress<string>(message=>text.Text=message);
   if(rollback){
    // Finish closes the window before the launch, so a launch failure still reaches the catch
    // below.
    try{ await Planner.RollbackAsync(progress);Finish();worker.LaunchConfigurator(); }
    catch(Exception ex){ working=false;MessageBox.Show("无法自动恢复旧版："+ex.Message+"\n请重新安装客户端。","RenteVik配置器");Close(); }
    return;
   }
   // In recover mode the task name is taken from the recovered state, and a failure closes the
   // window with a message.
   if(recover){ try{ task=(await worker.RecoverAsync(progress)).TaskName; }catch{ working=false;MessageBox.Show("更新恢复失败，请重新安装客户端。","RenteVik配置器");Close();return; } }
   // In recover mode the commit is skipped. A throw from commit or launch keeps the window open
   // and falls through to recovery.
   await Task.Delay(2800);if(!recover) try{ await Planner.CommitAsync();worker.LaunchConfigurator();Finish();return; }catch{ text.Text="新版启动失败，正在恢复旧版…"; }
   // Recovery runs here only outside recover mode, since that mode already recovered above.
   try{ if(!recover) await worker.RecoverAsync(progress);working=false;Close(); }
   catch(Exception ex){ working=false;MessageBox.Show("无法自动恢复旧版："+ex.Message+"\n请重新安装客户端。","RenteVik配置器");Close(); }
  };
 }
}

/*
 * Builds the data-and-about section of the settings page and ties the page's event subscriptions
 * to its load and unload. On load the page hooks notification-status and session events, builds
 * the category navigation and loads the current category. On unload it unhooks them, cancels
 * _lifetime and clears the detail pane. RenderDataAndAboutAsync adds up to three cards to
 * _detailPane, in order: AI usage (only when there is an account and trial data), learning-record
 * backup, and policy links. Account-changing actions run through RunGuardedAsync, which passes
 * them an account id and a token, and T picks each string from its English, Chinese and Spanish
 * variants.
 */
using QualeRen.Windows.Controls; using QualeRen.Windows.Models; using QualeRen.Windows.Services; using Microsoft.UI.Windowing; using Microsoft.UI.Xaml; using Microsoft.UI.Xaml.Controls; using Microsoft.UI.Xaml.Media; using Windows.ApplicationModel.DataTransfer; using Windows.Storage; using Windows.Storage.Pickers; namespace QualeRen.Windows.Views;
public sealed partial class SettingsPage:Page{
    static readonly string[] CategoryIds=["general","security","privacy","controls","devices","data"];
    /// <summary>
    /// Every subscription made here is removed in Page_Unloaded; without that removal, a page
    /// loaded again would receive each event once more per load.
    /// </summary>
    async void Page_Loaded(object? sender,RoutedEventArgs e){_active=true;App.CurrentApp.Shell.Notifications.StatusChanged+=OnNotificationStatusChanged;_services.Auth.SessionChanged+=OnSessionChanged;BuildCategoryNavigation();await LoadCategoryAsync();}
    void Page_Unloaded(object? sender,RoutedEventArgs e){_active=false;App.CurrentApp.Shell.Notifications.StatusChanged-=OnNotificationStatusChanged;_services.Auth.SessionChanged-=OnSessionChanged;_lifetime.Cancel();_detailPane.Children.Clear();_notificationStatus=null;}

    async Task RenderDataAndAboutAsync(CancellationToken token){
        // 1. Tracking and AI Usage
        var accountId = _accountId;
        if(accountId != null)
        {
            // A failure while the token is still live is swallowed and the usage card is left out;
            // once the token is cancelled, the exception escapes the filter and ends the render.
            try{
                var state = await _services.Account.TrackingStateAsync(accountId,token);
                var trial = state?.Trial;
                // A missing state or a missing trial also leaves the card out, with no message
                // shown.
                if(trial != null)
                {
                    var aiUsagePanel = NativeForms.Stack(
                        NativeForms.Text(T($"Weekly test questions: {trial.QuestionsUsed} / {trial.QuestionsTotal} used ({trial.QuestionsRemaining} remaining)", $"本周自适应测验题：{trial.QuestionsUsed} / {trial.QuestionsTotal}（剩余 {trial.QuestionsRemaining}）", $"Preguntas semanales: {trial.QuestionsUsed} / {trial.QuestionsTotal} ({trial.QuestionsRemaining} restantes)"),"BodyText"),
                        NativeForms.Text(T($"Ann teaching allowance: {trial.TeachingPercentUsed:0.#}% used · Active tracks: {trial.BranchesUsed} / {trial.BranchesTotal}", $"Ann 教学额度已用：{trial.TeachingPercentUsed:0.#}% · 活跃分支：{trial.BranchesUsed} / {trial.BranchesTotal}", $"Cuota de enseñanza de Ann: {trial.TeachingPercentUsed:0.#}% · Ramas activas: {trial.BranchesUsed} / {trial.BranchesTotal}"),"BodyMutedText"),
                        NativeForms.Text(T($"Banked Resets available: {trial.BankedResets}", $"可用额度重置券（Banked Resets）：{trial.BankedResets}", $"Reinicios acumulados disponibles: {trial.BankedResets}"),"MetaText")
                    );
                    
                    var actionsRow = new StackPanel{Orientation=Orientation.Horizontal,Spacing=8};
                    // The reset button appears only when at least one banked reset exists. After
                    // one is consumed, LoadCategoryAsync runs again so the counters are fetched
                    // and drawn fresh.
                    if(trial.BankedResets > 0)
                    {
                        actionsRow.Children.Add(NativeForms.Button(T("Use Banked Reset","使用重置券","Usar reinicio acumulado"),async()=>{
                            if(await NativeForms.ConfirmAsync(this,T("Use one Banked Reset?","使用一张重置券？","¿Usar un reinicio acumulado?"),T("This resets your weekly test-question and Ann teaching counters immediately.","这将立即重置本周测验题与 Ann 教学额度计数。","Esto reiniciará de inmediato tus contadores semanales."),T("Use reset","确认使用","Usar"),T("Cancel","取消","Cancelar"))){await RunGuardedAsync(async(id,ct)=>{await _services.Account.ConsumeBankedResetAsync(id,null,ct);await LoadCategoryAsync();ShowStatus(T("Weekly AI quotas reset.","本周 AI 额度已重置。","Cuotas semanales reiniciadas."),false);});}
                        },true));
                    }
                    if(_services.Auth.TrackingEnabled)
                    {
                        actionsRow.Children.Add(NativeForms.Button(T("AI keys & E2EE vault","AI 密钥与保险箱","Claves de IA y bóveda"),()=>{_services.Navigation.OpenTracking("/settings");return Task.CompletedTask;}));
                    }
                    
                    // An empty row is never attached. A trial with no resets and tracking turned
                    // off shows only the three text lines.
                    if(actionsRow.Children.Count > 0)
                    {
                        aiUsagePanel.Children.Add(actionsRow);
                    }
                    
                    _detailPane.Children.Add(NativeForms.Card(T("AI Usage & Banked Resets","AI 额度与重置券","Uso de IA y reinicios"),aiUsagePanel));
                }
            }catch when(!token.IsCancellationRequested){}
        }
        
        // 2. Data Backup
        _detailPane.Children.Add(NativeForms.Card(T("Course Learning Records","课程学习记录备份","Registros de aprendizaje"),
            NativeForms.Text(T("Export your saved and completed lessons as JSON, import an existing backup, or clear local records.","将已收藏和已完成的课程导出为 JSON 备份，导入已有备份，或清空记录。","Exporta tus lecciones guardadas y completadas en JSON, importa una copia o borra los registros."),"BodyMutedText"),
            NativeForms.Row(
                NativeForms.Button(T("Export JSON","导出 JSON","Exportar JSON"), ExportLearning),
                NativeForms.Button(T("Import JSON","导入 JSON","Importar JSON"), ImportLearning),
                NativeForms.Button(T("Clear learning records","清空学习记录","Borrar registros"), ClearLearningRecordsAsync, danger:true)
            )
        ));

        // 3. Policies & About
        var version=typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.7.0";
        var policyGrid=new Grid{ColumnSpacing=8,RowSpacing=8};
        // The grid has three auto-width columns, and rows are added as needed in the loop below.
        for(int i=0;i<3;i++)policyGrid.ColumnDefinitions.Add(new ColumnDefinition{Width=GridLength.Auto});
        var policies=new[]{(T("Privacy","隐私政策","Privacidad"),"/privacy"),(T("Terms","服务条款","Términos"),"/terms"),(T("AI Use","AI 使用规范","Uso de IA"),"/ai-use"),(T("UGC Policy","社区内容规范","Contenido UGC"),"/policies/ugc"),(T("DMCA","版权与 DMCA","DMCA"),"/policies/dmca"),(T("Tutorial","使用指南","Tutorial"),"/tutorial"),(T("About","关于我们","Acerca de"),"/about")};
        for(int i=0;i<policies.Length;i++)
        {
            // A new row starts at every third link. For the seven links, i/3 gives rows 0, 1 and 2
            // and i%3 gives the column, so About (i=6) sits alone at row 2, column 0.
            if(i%3==0)policyGrid.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
            var p=policies[i];
            // p is declared inside the loop, so each click handler keeps its own path instead of
            // the last one.
            var policyBtn=NativeForms.Button(p.Item1,()=>{_services.Navigation.OpenPolicy(p.Item2);return Task.CompletedTask;});
            Grid.SetRow(policyBtn, i/3);
            Grid.SetColumn(policyBtn, i%3);
            policyGrid.Children.Add(policyBtn);
        }
        // version is the assembly's major.minor.build, or the fixed fallback string when the
        // assembly carries no version.
        _detailPane.Children.Add(NativeForms.Card(T("Policies & About QualeRen","政策与关于 QualeRen","Políticas y acerca de QualeRen"),NativeForms.Text("QualeRen "+version+" · Windows Native","MetaText"),policyGrid));
    }

    /// <summary>
    /// This runs outside RunGuardedAsync, so it needs no account id. A declined confirm returns
    /// with the records untouched.
    /// </summary>
    async Task ClearLearningRecordsAsync()
    {
        if(!await NativeForms.ConfirmAsync(this,T("Clear learning records?","清空课程学习记录？","¿Borrar registros de aprendizaje?"),T("Saved bookmarks and completed flags for lessons will be cleared.","已收藏和已完成的课程标记将被清除。","Se borrarán las lecciones guardadas y completadas."),T("Clear","清空","Borrar"),T("Cancel","取消","Cancelar"))) return;
        await _services.Learning.ClearRecordsAsync();
        ShowStatus(T("Learning records cleared.","学习记录已清空。","Registros borrados."),false);
    }

    /// <summary>
    /// Builds a switch that saves each change at once. requested is captured before the await, so
    /// the value saved is the one the user chose. saved becomes true only if the guarded body runs
    /// to its end: the save, a forced session refresh and the RequireAccount call. Otherwise the
    /// switch is flipped back, with reverting set so that this programmatic flip does not re-enter
    /// the handler and start another save.
    /// </summary>
    ToggleSwitch AccountToggle(string label,bool value,Func<string,bool,CancellationToken,Task> save){var s=new ToggleSwitch{Header=label,IsOn=value};bool reverting=false;s.Toggled+=async(_,_)=>{if(reverting)return;var requested=s.IsOn;bool saved=false;await RunGuardedAsync(async(id,ct)=>{await save(id,requested,ct);await _services.Auth.RefreshAsync(force:true);_services.Account.RequireAccount(id,ct);saved=true;ShowStatus(T("Saved.","已保存。","Guardado."),false);});if(!saved){reverting=true;s.IsOn=!requested;reverting=false;}};return s;}
}

using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarsaLor
{
    /// <summary>
    /// The "Agente IA" tab: provider, model, base URL and key (kept in AlredexSettings, the key
    /// through AIDataProtect), the conversation with the agent, its plan and progress, stop and new.
    /// The agent is created on first use on SwApp, as SolidWorksAgentToolset and AIAgentEngine ask.
    /// </summary>
    public partial class SWTaskpaneHost_AlredexTools
    {
        private ComboBox _cmbProvider;
        private ComboBox _cmbModel;
        private TextBox _txtBaseUrl;
        private TextBox _txtApiKey;
        private TextBox _txtConversation;
        private TextBox _txtRequest;
        private Label _lblAgentProgress;
        private Button _btnSend;
        private Button _btnStop;
        private AIAgentEngine _engine;
        private IAIProvider[] _providers;
        private CancellationTokenSource _agentCts;
        private readonly System.Text.StringBuilder _streamed = new System.Text.StringBuilder();
        private int _streamedReply;

        private static AIAgentSettings AgentSettings => AlredexSettings.Current.AIAgent;
        private IAIProvider SelectedProvider => _cmbProvider.SelectedIndex < 0 ? null : _providers[_cmbProvider.SelectedIndex];

        private TabPage BuildAgentPage()
        {
            var page = new TabPage("Agente IA") { BackColor = ClrBack };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(6), BackColor = ClrBack };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            _cmbProvider = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
            _cmbModel = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Dock = DockStyle.Fill };
            _txtBaseUrl = new TextBox { Dock = DockStyle.Fill };
            _txtApiKey = new TextBox { Dock = DockStyle.Fill, UseSystemPasswordChar = true };
            var btnModels = new Button { Text = "↻ Modelos", Dock = DockStyle.Fill, ForeColor = ClrText };
            _txtConversation = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.FromArgb(20, 22, 36), ForeColor = ClrText, Font = FntText };
            _lblAgentProgress = new Label { Dock = DockStyle.Fill, ForeColor = ClrTextSec, Font = FntText, Text = "Listo." };
            _txtRequest = new TextBox { Multiline = true, Dock = DockStyle.Fill, Height = 48 };
            _btnSend = new Button { Text = "Enviar", Dock = DockStyle.Fill, ForeColor = ClrText };
            _btnStop = new Button { Text = "Detener", Dock = DockStyle.Fill, ForeColor = ClrText, Enabled = false };
            var btnNew = new Button { Text = "Nueva conversación", Dock = DockStyle.Fill, ForeColor = ClrText };

            _providers = AIProviderRegistry.All.ToArray();
            _cmbProvider.Items.AddRange(_providers.Select(p => (object)p.Info.DisplayName).ToArray());
            _cmbProvider.SelectedIndexChanged += (s, e) => ShowProviderSettings();
            _cmbProvider.SelectedIndex = Math.Max(0, Array.IndexOf(_providers, AIProviderRegistry.Get(AgentSettings.ActiveProvider)));
            btnModels.Click += async (s, e) => await RefreshModelsAsync();
            _btnSend.Click += async (s, e) => await SendAgentRequestAsync();
            _btnStop.Click += (s, e) => _agentCts?.Cancel();
            btnNew.Click += (s, e) => { _engine?.ResetHistory(); _txtConversation.Clear(); _lblAgentProgress.Text = "Listo."; };

            AddAgentRow(layout, "Proveedor", _cmbProvider);
            AddAgentRow(layout, "Modelo", _cmbModel);
            AddAgentRow(layout, "URL base", _txtBaseUrl);
            AddAgentRow(layout, "API key", _txtApiKey);
            AddAgentRow(layout, "", btnModels);
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.Controls.Add(_txtConversation, 0, layout.RowCount);
            layout.SetColumnSpan(_txtConversation, 2);
            layout.RowCount++;
            AddAgentRow(layout, "", _lblAgentProgress);
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
            layout.Controls.Add(_txtRequest, 0, layout.RowCount);
            layout.SetColumnSpan(_txtRequest, 2);
            layout.RowCount++;
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            foreach (var b in new[] { _btnSend, _btnStop, btnNew }) { b.Dock = DockStyle.None; b.AutoSize = true; buttons.Controls.Add(b); }
            AddAgentRow(layout, "", buttons);
            page.Controls.Add(layout);
            return page;
        }

        private static void AddAgentRow(TableLayoutPanel layout, string caption, Control control)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.Controls.Add(new Label { Text = caption, AutoSize = true, ForeColor = ClrTextSec, Font = FntText, Anchor = AnchorStyles.Left }, 0, layout.RowCount);
            layout.Controls.Add(control, 1, layout.RowCount);
            layout.RowCount++;
        }

        /// <summary>The chosen provider's stored base URL, model and key, or its defaults.</summary>
        private void ShowProviderSettings()
        {
            IAIProvider provider = SelectedProvider;
            if (provider == null) return;
            AIProviderCredentials stored;
            AgentSettings.Providers.TryGetValue(provider.Info.Id, out stored);
            _cmbModel.Items.Clear();
            _cmbModel.Items.AddRange(provider.Info.SuggestedModels ?? new string[0]);
            _cmbModel.Text = string.IsNullOrWhiteSpace(stored?.Model) ? provider.Info.DefaultModel : stored.Model;
            _txtBaseUrl.Text = string.IsNullOrWhiteSpace(stored?.BaseUrl) ? provider.Info.DefaultBaseUrl : stored.BaseUrl;
            _txtApiKey.Text = AIDataProtect.Unprotect(stored?.ApiKeyEncrypted);
        }

        /// <summary>Keeps the chosen provider and its base URL, model and key (encrypted) in the settings.</summary>
        private void SaveProviderSettings()
        {
            IAIProvider provider = SelectedProvider;
            if (provider == null) return;
            AgentSettings.ActiveProvider = provider.Info.Id;
            AgentSettings.Providers[provider.Info.Id] = new AIProviderCredentials
            {
                BaseUrl = _txtBaseUrl.Text.Trim(),
                Model = _cmbModel.Text.Trim(),
                ApiKeyEncrypted = AIDataProtect.Protect(_txtApiKey.Text.Trim())
            };
            AlredexSettings.Save();
        }

        private async Task RefreshModelsAsync()
        {
            IAIProvider provider = SelectedProvider;
            if (provider == null) return;
            if (!_licensed)
            {
                AlredexToast.ShowOnRoot(this, LicenseRequiredMessage, ToastType.Warning, 4000);
                return;
            }
            string current = _cmbModel.Text;
            string[] models = await provider.ListModelsAsync(_txtApiKey.Text.Trim(), _txtBaseUrl.Text.Trim(), CancellationToken.None);
            _cmbModel.Items.Clear();
            _cmbModel.Items.AddRange(models);
            _cmbModel.Text = models.Contains(current) || models.Length == 0 ? current : models[0];
        }

        private AIAgentEngine CreateAgent()
        {
            var engine = new AIAgentEngine(new SolidWorksAgentToolset(this, () => SwApp), () => SelectedProvider,
                () => _cmbModel.Text.Trim(), () => _txtApiKey.Text.Trim(), () => _txtBaseUrl.Text.Trim(),
                () => AgentSettings.MaxTurns, () => AgentSettings.RequireConfirmationOnMutating, () => AgentSettings.ExtraSystemPrompt);
            // A reply streams while the history holds the messages before it, so a new count starts a new reply.
            engine.OnAssistantDelta = d => { int reply = engine.History.Count; OnUi(() =>
            {
                if (_streamed.Length == 0 || reply != _streamedReply) { _streamed.Clear(); AppendAgentLine("Agente: "); }
                _streamedReply = reply;
                _streamed.Append(d);
                _txtConversation.AppendText(d);
            }); };
            engine.OnAssistantMessage = m => OnUi(() =>
            {
                // A streamed answer is already on screen; a message that was not streamed is shown whole.
                if (_streamed.ToString() != m) AppendAgentLine("Agente: " + m);
                _streamed.Clear();
            });
            engine.OnToolInvocation = (tool, args) => OnUi(() => AppendAgentLine("→ " + tool + " " + args));
            engine.OnToolResult = (tool, result) => OnUi(() => AppendAgentLine("← " + tool + " " + result));
            engine.OnError = e => OnUi(() => AppendAgentLine("✖ " + e));
            engine.OnPlanUpdated = plan => OnUi(() => { if (plan.Steps.Count > 0) AppendAgentLine("Plan: " + string.Join(" · ", plan.Steps.Select(s => (s.Status == CadPlanStepStatus.Completed ? "✔ " : "") + (s.PreferredTool ?? s.Capability)))); });
            engine.OnProgressUpdated = (text, done, total) => OnUi(() => _lblAgentProgress.Text = text + " (" + done + "/" + total + ")");
            engine.OnRunningStateChanged = running => OnUi(() => { _btnSend.Enabled = !running; _btnStop.Enabled = running; });
            engine.NeedsConfirmation = (tool, args) =>
            {
                var answer = new TaskCompletionSource<bool>();
                OnUi(() => answer.SetResult(MessageBox.Show(FindForm(), "El agente quiere ejecutar " + tool + ":\n" + args + "\n\n¿Continuar?",
                    "Agente IA", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes));
                return answer.Task;
            };
            return engine;
        }

        private async Task SendAgentRequestAsync()
        {
            string text = _txtRequest.Text.Trim();
            if (text.Length == 0) return;
            if (!_licensed)
            {
                AlredexToast.ShowOnRoot(this, LicenseRequiredMessage, ToastType.Warning, 4000);
                return;
            }
            if (SwApp == null)
            {
                AlredexToast.ShowOnRoot(this, "SolidWorks no está disponible.", ToastType.Warning, 4000);
                return;
            }
            SaveProviderSettings();
            if (_engine == null) _engine = CreateAgent();
            _txtRequest.Clear();
            AppendAgentLine("Tú: " + text);
            _engine.AppendUserMessage(text);
            _agentCts = new CancellationTokenSource();
            try { await _engine.RunTurnAsync(_agentCts.Token); }
            catch (OperationCanceledException) { AppendAgentLine("Detenido."); }
            catch (Exception ex)
            {
                PluginTelemetry.ReportException(ex, "Taskpane", "Agente IA");
                AppendAgentLine("✖ " + ex.Message);
            }
        }

        private void AppendAgentLine(string line)
        {
            if (_txtConversation.TextLength > 0 && !_txtConversation.Text.EndsWith(Environment.NewLine)) _txtConversation.AppendText(Environment.NewLine);
            _txtConversation.AppendText(line);
        }

        /// <summary>The engine calls back from worker threads; the tab's controls change on the UI thread.</summary>
        private void OnUi(Action action)
        {
            if (IsDisposed) return;
            if (InvokeRequired) BeginInvoke(action);
            else action();
        }
    }
}

using System.Linq;
using System.Windows.Forms;
using GarsaLor;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace AlredexTools.Tests
{
    public class AgentTabTests
    {
        /// <summary>The task pane in a window, with the agent tab pointed at the stand-in LLM server.</summary>
        private static SWTaskpaneHost_AlredexTools Pane(SldWorksClass app, out Form window, string providerId = "ollama")
        {
            var pane = new SWTaskpaneHost_AlredexTools { SwApp = app };
            window = new Form();
            window.Controls.Add(pane);
            window.Show();
            var tabs = TestEnvironment.Find<TabControl>(pane);
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(p => p.Text == "Agente IA");
            // The combo box holds display names, as the reopened pane's check for "LM Studio"
            // shows, so the provider id is mapped through the registry.
            Ui.Get<ComboBox>(pane, "_cmbProvider").SelectedItem = AIProviderRegistry.Get(providerId).Info.DisplayName;
            Ui.Get<TextBox>(pane, "_txtBaseUrl").Text = LlmServer.Url;
            Ui.Get<ComboBox>(pane, "_cmbModel").Text = "standin-chat";
            return pane;
        }

        private static string Send(SWTaskpaneHost_AlredexTools pane, string request, string expected)
        {
            Ui.Get<TextBox>(pane, "_txtRequest").Text = request;
            Ui.Get<Button>(pane, "_btnSend").PerformClick();
            var conversation = Ui.Get<TextBox>(pane, "_txtConversation");
            // The send button being enabled again marks the turn as finished; waiting for the text
            // alone could return in the middle of a turn. The wait is limited to 30000 ms.
            Ui.PumpUntil(() => conversation.Text.Contains(expected) && Ui.Get<Button>(pane, "_btnSend").Enabled, 30000);
            return conversation.Text;
        }

        [Fact]
        public void TheProviderSettingsAreKeptWithTheKeyEncrypted()
        {
            var pane = Pane(TestEnvironment.OpenApp(out _), out Form window, "lmstudio");
            Ui.Get<TextBox>(pane, "_txtApiKey").Text = "sk-prueba";
            Ui.Call(pane, "SaveProviderSettings");

            var stored = ((AlredexSettings)Ui.Call(typeof(AlredexSettings), "Load")).AIAgent;
            Assert.Equal("lmstudio", stored.ActiveProvider);
            Assert.Equal(LlmServer.Url, stored.Providers["lmstudio"].BaseUrl);
            Assert.Equal("standin-chat", stored.Providers["lmstudio"].Model);
            Assert.StartsWith("dpapi:", stored.Providers["lmstudio"].ApiKeyEncrypted);
            Assert.Equal("sk-prueba", AIDataProtect.Unprotect(stored.Providers["lmstudio"].ApiKeyEncrypted));

            // A fresh pane, given no SwApp, must load the saved provider and put the decrypted key
            // back in its text box.
            var reopened = new SWTaskpaneHost_AlredexTools();
            Assert.Equal("LM Studio", Ui.Get<ComboBox>(reopened, "_cmbProvider").SelectedItem);
            Assert.Equal("sk-prueba", Ui.Get<TextBox>(reopened, "_txtApiKey").Text);
            window.Dispose();
        }

        [Fact]
        public void ARequestIsRefusedWithoutLicenceAndAnsweredWithIt()
        {
            var pane = Pane(TestEnvironment.OpenApp(out _, "eje.sldprt"), out Form window);
            Ui.Get<TextBox>(pane, "_txtRequest").Text = "hola agente";
            Ui.Get<Button>(pane, "_btnSend").PerformClick();
            // Without a licence the click only shows a toast with the licence message, and nothing
            // reaches the conversation.
            Assert.Equal(SWTaskpaneHost_AlredexTools.LicenseRequiredMessage, TestEnvironment.Find<AlredexToast>(window).Text);
            Assert.Equal("", Ui.Get<TextBox>(pane, "_txtConversation").Text);

            pane.ApplyLicense(true, "Licencia de prueba", LicenseManager.MachineId);
            Assert.Contains("Agente: hola agente", Send(pane, "hola agente", "Agente: hola agente"));
            window.Dispose();
        }

        [Fact]
        public void ARefusedConfirmationStopsTheTool()
        {
            var app = TestEnvironment.OpenApp(out _);
            var pane = Pane(app, out Form window);
            pane.ApplyLicense(true, "Licencia de prueba", LicenseManager.MachineId);
            AlredexSettings.Current.AIAgent.RequireConfirmationOnMutating = true;
            var asked = new System.Collections.Generic.List<string>();
            // A WinForms timer ticks on the UI thread while the message loop is pumped, so it can
            // answer the modal boxes titled "Agente IA". Setting DialogResult to No closes each of
            // them.
            var refuse = new Timer { Interval = 50 };
            refuse.Tick += (s, e) =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.Text == "Agente IA").ToList())
                {
                    asked.Add(box.Text);
                    box.DialogResult = DialogResult.No;
                }
            };
            refuse.Start();
            string text = Send(pane, "crea una pieza nueva con create_new_part", "✖");
            refuse.Dispose();
            // AlredexSettings.Current is shared, so the confirmation setting is reset for the
            // other tests.
            AlredexSettings.Current.AIAgent.RequireConfirmationOnMutating = false;

            Assert.NotEmpty(asked);

            // OpenApp was given no file, so a null ActiveDoc shows that create_new_part made no
            // part.
            Assert.Null(app.ActiveDoc);
            // The tool call is shown as sent (→), but no successful result (←) follows it.
            Assert.Contains("→ create_new_part", text);
            Assert.DoesNotContain("← create_new_part {\"ok\":true", text);
            window.Dispose();
        }
    }
}

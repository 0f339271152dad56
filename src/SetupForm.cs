/*
 * Drives a scan-then-install flow for one label queue. When the window is shown, Scan reads an
 * Inventory off the UI thread, fills the USB port list and picks an automatic InstallPlan.
 * RefreshPlan replaces that plan with a manual one while device details are expanded and the
 * confirmation box is ticked. InstallNow passes the plan to Program.Install and keeps the
 * SetupResult in last, which then decides the install button text, whether test and log are
 * enabled, and what Translate shows. The busy flag, changed only through SetBusy, disables the
 * controls and blocks closing while background work runs.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Dalrerix.P301A
{
    public sealed class SetupForm : Form
    {
        /// <summary>
        /// Picks the Chinese or Spanish text by the spanish flag; every visible string goes through
        /// it, so a language switch only needs Translate to run again.
        /// </summary>
        private string T(string zh, string es)
        {
            return spanish ? es : zh;
        }

        /// <summary>
        /// Set once in the constructor; when true, install and test stay disabled and their
        /// handlers return at once, while scanning still works.
        /// </summary>
        private readonly bool preview;
        /// <summary>
        /// True between SetBusy(true) and SetBusy(false); it blocks closing and re-entry into
        /// InstallNow and TestOne, and makes Translate and RefreshPlan skip redrawing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Toggled by the advanced button; only while true can RefreshPlan build a plan from the
        /// chosen port and model.
        /// </summary>
        private bool manual;
        private bool spanish;
        /// <summary>
        /// Null until the first successful Scan; while null, RefreshPlan does nothing and SetBusy
        /// leaves the model list enabled.
        /// </summary>
        private Inventory inventory;
        /// <summary>
        /// The install target; null keeps the install button disabled and makes Describe show the
        /// not-found text.
        /// </summary>
        private InstallPlan plan;
        /// <summary>
        /// Result of the latest install; later scans keep it, so a success keeps the "configure
        /// again" label and the test button available.
        /// </summary>
        private SetupResult last;
        private readonly Label heading;
        private readonly Label subtitle;
        private readonly Label size;
        private readonly Label device;
        private readonly Label state;
        private readonly Label hint;
        private readonly Label details;
        private readonly ComboBox languages;
        private readonly ComboBox ports;
        private readonly ComboBox models;
        private readonly Button refresh;
        private readonly Button install;
        private readonly Button test;
        private readonly Button advanced;
        private readonly Button done;
        private readonly Button log;
        private readonly CheckBox confirm;
        private readonly ProgressBar progress;
        private readonly Panel detailPanel;
        private readonly TableLayoutPanel layout;

        public SetupForm(bool preview)
        {
            this.preview = preview;
            Text = "DALRERIX P301A";
            Font = new Font("Microsoft YaHei UI", 10F);
            AutoScaleMode = AutoScaleMode.Dpi;
            MinimumSize = new Size(740, 535);
            ClientSize = new Size(780, 505);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // The icon and the logo below are read from embedded resources by manifest name.
            using (System.IO.Stream icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("dalrerix.ico")) Icon = new Icon(icon);

            layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(30, 24, 30, 22), ColumnCount = 1, RowCount = 9 };
            Controls.Add(layout);
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Nine fixed heights, top to bottom: header, size banner, device line, first buttons,
            // state, progress bar, detail panel, hint and bottom buttons. Row 6 starts at zero, so
            // the detail panel takes no space until expanded, and row 7 is switched to percent
            // next so the hint row absorbs any extra window height.
            foreach (int height in new int[] { 72, 64, 57, 36, 60, 18, 0, 100, 48 })
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
            }
            layout.RowStyles[7].SizeType = SizeType.Percent;

            Panel top = new Panel { Dock = DockStyle.Fill };
            layout.Controls.Add(top, 0, 0);
            using (System.IO.Stream artwork = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
            using (Image source = Image.FromStream(artwork))
                top.Controls.Add(new PictureBox { Image = new Bitmap(source), SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(0, 0), Size = new Size(50, 58) });
            heading = new Label { Location = new Point(66, 0), AutoSize = true, Font = new Font(Font.FontFamily, 20F, FontStyle.Bold), ForeColor = Color.FromArgb(23, 52, 79) };
            top.Controls.Add(heading);
            subtitle = new Label { Location = new Point(68, 40), AutoSize = true, ForeColor = Color.FromArgb(70, 84, 95) };
            top.Controls.Add(subtitle);
            languages = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Anchor = AnchorStyles.Top | AnchorStyles.Right, Width = 112, Location = new Point(603, 3) };
            languages.Items.AddRange(new object[] { "中文", "Español" });
            languages.SelectedIndex = 0;
            // Only the flag flips and Translate reruns; no scan and no plan rebuild happens on a
            // language change.
            languages.SelectedIndexChanged += delegate { spanish = languages.SelectedIndex == 1; Translate(); };
            top.Controls.Add(languages);

            size = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(17, 5, 12, 5), BackColor = Color.FromArgb(249, 244, 233), ForeColor = Color.FromArgb(23, 52, 79), Font = new Font(Font.FontFamily, 15F, FontStyle.Bold) };
            layout.Controls.Add(size, 0, 1);
            device = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Font = new Font(Font.FontFamily, 11F, FontStyle.Bold), ForeColor = Color.FromArgb(23, 52, 79) };
            layout.Controls.Add(device, 0, 2);

            FlowLayoutPanel firstAction = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            layout.Controls.Add(firstAction, 0, 3);
            refresh = Button(firstAction, "", 110, 30);
            refresh.Click += async delegate { await Scan(); };
            advanced = Button(firstAction, "", 205, 30);
            // Expanding sets row 6 to 143 and grows the window from 505 to 655, 150 pixels for the
            // panel. RefreshPlan runs before Translate so the button label and description match
            // the new mode.
            advanced.Click += delegate
            {
                manual = !manual;
                detailPanel.Visible = manual;
                layout.RowStyles[6].Height = manual ? 143 : 0;
                ClientSize = new Size(ClientSize.Width, manual ? 655 : 505);
                RefreshPlan();
                Translate();
            };
            state = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            layout.Controls.Add(state, 0, 4);
            progress = new ProgressBar { Dock = DockStyle.Top, Height = 6, Style = ProgressBarStyle.Continuous };
            layout.Controls.Add(progress, 0, 5);

            detailPanel = new Panel { Dock = DockStyle.Fill, Visible = false };
            layout.Controls.Add(detailPanel, 0, 6);
            ports = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(0, 3), Width = 344 };
            // Changing the port, the model or the confirmation box rebuilds the plan, so the
            // install target always follows the current selections.
            ports.SelectedIndexChanged += delegate { RefreshPlan(); };
            detailPanel.Controls.Add(ports);
            models = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(355, 3), Width = 345 };
            models.Items.AddRange(new object[] { LabelProfile.NativeDriver, LabelProfile.CompatibleDriver });
            models.SelectedIndex = 0;
            models.SelectedIndexChanged += delegate { RefreshPlan(); };
            detailPanel.Controls.Add(models);
            confirm = new CheckBox { Location = new Point(0, 43), Size = new Size(700, 28) };
            confirm.CheckedChanged += delegate { RefreshPlan(); };
            detailPanel.Controls.Add(confirm);
            details = new Label { Location = new Point(0, 78), Size = new Size(700, 60), ForeColor = Color.FromArgb(70, 84, 95) };
            detailPanel.Controls.Add(details);

            hint = new Label { Dock = DockStyle.Fill, ForeColor = Color.FromArgb(70, 84, 95) };
            layout.Controls.Add(hint, 0, 7);
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            layout.Controls.Add(actions, 0, 8);
            install = Button(actions, "", 202, 40);
            install.BackColor = Color.FromArgb(23, 52, 79);
            install.ForeColor = Color.White;
            install.FlatStyle = FlatStyle.Flat;
            install.Click += async delegate { await InstallNow(); };
            test = Button(actions, "", 212, 40);
            // Test and log start disabled; SetBusy enables test only after a successful install,
            // and InstallNow enables log once a result exists.
            test.Enabled = false;
            test.Click += async delegate { await TestOne(); };
            log = Button(actions, "", 110, 40);
            log.Enabled = false;
            log.Click += delegate
            {
                // Opening the diagnostic can throw; the message is shown as a warning so the form
                // stays open.
                try { if (last != null) Program.OpenDiagnostic(last); }
                catch (Exception ex) { MessageBox.Show(ex.Message, "DALRERIX P301A", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            };
            done = Button(actions, "", 100, 40);
            done.Click += delegate { Close(); };
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                // Refusing to close while busy keeps the window from disappearing during a
                // background install or print.
                if (busy) e.Cancel = true;
            };
            // The first scan starts once the window is visible, so the user sees the marquee
            // rather than a delayed window.
            Shown += async delegate { await Scan(); };
            Translate();
        }

        /// <summary>
        /// Creates a button with a 12-pixel right margin and adds it to the flow panel, so buttons
        /// appear in the order they are created.
        /// </summary>
        private static Button Button(Control parent, string text, int width, int height)
        {
            Button button = new Button
            {
                Text = text,
                Width = width,
                Height = height,
                Margin = new Padding(0, 0, 12, 0),
                UseVisualStyleBackColor = true
            };
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Rewrites every visible text for the current language. The state line goes by priority: a
        /// successful install wins even while busy, then a stored failure, then the scan
        /// description. If none applies, as while busy before any success or before the first scan,
        /// the state text is left unchanged.
        /// </summary>
        private void Translate()
        {
            heading.Text = T("标签打印，一步设置", "Etiquetas, listas en un paso");
            subtitle.Text = T("DALRERIX P301A · USB 标签打印机", "DALRERIX P301A · Impresora USB") + " · " + Program.Version;
            size.Text = T("32 × 19 毫米   ·   间隙 2 毫米", "32 × 19 mm   ·   Separación 2 mm");
            refresh.Text = T("重新检测", "Detectar");
            advanced.Text = manual ? T("收起设备详情", "Ocultar detalles") : T("未识别？选择设备", "Elegir dispositivo");
            confirm.Text = T("我已确认此 USB 端口连接的是 P301A 标签打印机", "Confirmo que este puerto USB corresponde a la impresora de etiquetas P301A");
            install.Text = last != null && last.Ok ? T("重新配置", "Configurar de nuevo") : T("安装并配置", "Instalar y configurar");
            test.Text = T("打印一张测试标签", "Imprimir una etiqueta");
            log.Text = T("查看日志", "Ver registro");
            done.Text = T("关闭", "Cerrar");
            hint.Text = preview ? T("预览模式：安装与打印均已禁用。", "Vista previa: instalación e impresión desactivadas.") : T("插好 USB 并打开打印机，点击“安装并配置”，在 Windows 提示中允许安装。\n驱动、打印队列和标签尺寸自动设置；测试纸需要你主动点击打印。", "Conecte el USB y encienda la impresora. Pulse Instalar y permita el aviso de Windows.\nSe configura el controlador, la cola y el tamaño. La etiqueta de prueba es opcional.");
            if (last != null && last.Ok)
            {
                state.Text = T("Windows 标签尺寸已验证，实物打印待检查。", "Tamaño verificado en Windows; falta comprobar la etiqueta física.");
                state.ForeColor = Color.FromArgb(21, 113, 72);
            }
            else if (!busy && last != null && !last.Ok) ShowFailure(last.Error, last.Detail);
            else if (!busy && inventory != null) Describe();
        }

        /// <summary>
        /// Fills the device, state and details lines from plan alone; Scan and RefreshPlan call it,
        /// the latter only when not busy.
        /// </summary>
        private void Describe()
        {
            if (plan != null)
            {
                // ExplicitPort marks a plan built from the manual selection, so the line says
                // "selected" instead of "detected".
                device.Text = (plan.ExplicitPort ? T("所选标签打印端口：", "Puerto de etiquetas seleccionado: ") : T("已识别标签打印机：", "Impresora detectada: ")) + plan.Port;
                state.Text = T("可以安装；已有标签队列会复用。", "Lista para instalar; se conserva la cola existente.");
                state.ForeColor = Color.FromArgb(21, 113, 72);
            }
            else
            {
                device.Text = T("请连接 P301A 并重新检测", "Conecte la P301A y pulse Detectar");
                state.Text = T("没有明确识别到标签机，可展开选择正确的 USB 设备。", "No se identificó la P301A. Puede elegir el dispositivo USB.");
                state.ForeColor = Color.FromArgb(139, 84, 11);
            }
            if (details != null) details.Text = plan == null ? T("只列出真实 USB 打印端口，不使用 FILE: 或手工创建的假 USB 端口。", "Solo puertos USB reales. No se utiliza FILE: ni puertos USB ficticios.") : plan.Driver + "\n" + T("仅配置标签打印；商品、收银、其他打印机和默认打印机保持原样。", "Solo etiquetas. Se conservan los artículos, el TPV y las demás impresoras.");
        }

        /// <summary>
        /// Every enable rule lives here, so SetBusy(false) recomputes the buttons from plan,
        /// preview, last and the inventory instead of restoring earlier states.
        /// </summary>
        private void SetBusy(bool value)
        {
            busy = value;
            install.Enabled = !value && !preview && plan != null;
            refresh.Enabled = !value;
            advanced.Enabled = !value;
            languages.Enabled = !value;
            ports.Enabled = !value;
            // The model list is locked when the label queue already exists, because Scan then
            // selects that queue's driver.
            models.Enabled = !value && (inventory == null || !inventory.Queues.Any(q => q.Name == LabelProfile.QueueName));
            confirm.Enabled = !value;
            done.Enabled = !value;
            test.Enabled = !value && !preview && last != null && last.Ok;
            progress.Style = value ? ProgressBarStyle.Marquee : ProgressBarStyle.Continuous;
        }

        private async System.Threading.Tasks.Task Scan()
        {
            SetBusy(true);
            state.Text = T("正在检查 USB 打印机…", "Buscando impresoras USB…");
            try
            {
                // Inspect runs on the thread pool; after the await, the rest continues on the UI
                // thread, so the controls below can be touched directly. If Inspect throws, the
                // earlier inventory stays.
                inventory = await System.Threading.Tasks.Task.Run(() => PrinterNative.Inspect());
                ports.Items.Clear();
                // The port list holds only ports that LabelProfile.IsUsb accepts, so the manual
                // choice can never offer a non-USB port.
                foreach (var port in inventory.Ports.Where(LabelProfile.IsUsb)) ports.Items.Add(port.Name);
                var target = SelectTarget.Automatic(inventory);
                var existing = inventory.Queues.FirstOrDefault(q => q.Name == LabelProfile.QueueName);
                models.Enabled = existing == null;
                // The existing queue's driver is reused only when LabelProfile.Supported accepts
                // it; otherwise the first model is chosen. These assignments fire the change
                // handlers, and RefreshPlan runs while busy, so it only rebuilds the plan, which
                // is set again just below.
                models.SelectedItem = existing != null && LabelProfile.Supported(existing.Driver) ? existing.Driver : LabelProfile.NativeDriver;
                if (target != null) ports.SelectedItem = target.Port;
                else if (ports.Items.Count == 1) ports.SelectedIndex = 0;
                plan = target;
                // In manual mode the automatic target just stored is replaced by the manual plan
                // if the confirmation box is still ticked.
                if (manual) RefreshPlan();
                Describe();
            }
            catch (Exception ex)
            {
                state.Text = T("无法读取打印机，请确认 Windows 打印服务正常。 ", "No se pueden leer las impresoras. Compruebe el servicio de impresión. ") + ex.Message;
                state.ForeColor = Color.Firebrick;
                // Clearing the plan keeps install disabled after a failed scan.
                plan = null;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// A manual plan needs all three: manual mode, the ticked box and a selected port.
        /// Otherwise the automatic target is used, so unticking the box returns to automatic
        /// detection, which may yield null.
        /// </summary>
        private void RefreshPlan()
        {
            if (inventory == null) return;
            if (manual && confirm.Checked && ports.SelectedItem != null) plan = new InstallPlan { Port = ports.SelectedItem.ToString(), Driver = models.SelectedItem.ToString(), ExplicitPort = true };
            else plan = SelectTarget.Automatic(inventory);
            // While busy only the plan changes; SetBusy(false) later sets the install button from
            // it.
            if (!busy)
            {
                Describe();
                install.Enabled = !preview && plan != null;
            }
        }

        private async System.Threading.Tasks.Task InstallNow()
        {
            // The guard repeats the button rules, so a second click or a preview form never starts
            // an install.
            if (plan == null || busy || preview) return;
            SetBusy(true);
            state.ForeColor = Color.FromArgb(23, 52, 79);
            state.Text = T("正在安装，请留意 Windows 的驱动确认窗口。", "Instalando. Compruebe el aviso de seguridad de Windows.");
            hint.Text = T("首次安装可能要求确认发布者 Seagull。核对后手动选择“安装 / Instalar”；无需勾选“始终信任”。", "La primera instalación puede pedir confirmación del editor Seagull. Compruébelo y pulse Instalar. No es necesario marcar Confiar siempre.");
            try
            {
                // An expected failure comes back as a result with Ok false and an error code; the
                // early return below still runs the finally block.
                last = await Program.Install(plan);
                if (!last.Ok)
                {
                    ShowFailure(last.Error, last.Detail);
                    return;
                }
                state.Text = T("Windows 标签尺寸已验证，实物打印待检查。", "Tamaño verificado en Windows; falta comprobar la etiqueta física.");
                state.ForeColor = Color.FromArgb(21, 113, 72);
                // A non-empty Detail on success means the size is set but some device or user
                // settings were not confirmed, so the hint warns against repeated test prints.
                if (!string.IsNullOrEmpty(last.Detail))
                    hint.Text = T("尺寸已配置。设备设置或当前用户偏好未完全确认，请查看日志；不要反复打印测试纸。", "Tamaño configurado. Falta confirmar ajustes del dispositivo o del usuario. Revise el registro antes de repetir la impresión.");
                install.Text = T("重新配置", "Configurar de nuevo");
                log.Enabled = !string.IsNullOrEmpty(last.Log);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Native code 1223 gets a retry message; any other Win32 error goes through Error
                // with its message.
                state.Text = ex.NativeErrorCode == 1223 ? T("已取消管理员授权，可再次点击安装。", "Permiso de administrador cancelado. Puede reintentarlo.") : Error(ex.Message);
                state.ForeColor = Color.Firebrick;
            }
            catch (Exception ex)
            {
                state.Text = Error(ex.Message);
                state.ForeColor = Color.Firebrick;
            }
            finally { log.Enabled = last != null; SetBusy(false); }
        }

        /// <summary>
        /// A null code is shown as "unknown"; the detail is appended on a new line only when it is
        /// non-blank and differs from the code.
        /// </summary>
        private void ShowFailure(string code, string detail)
        {
            state.Text = Error(code ?? "unknown");
            state.ForeColor = Color.Firebrick;
            hint.Text = T("安装未完成。请点“查看日志”，复制错误码给安装人员；无需卸载其他打印机。", "Instalación incompleta. Abra el registro y facilite el código de Windows; no desinstale otras impresoras.");
            if (!string.IsNullOrWhiteSpace(detail) && detail != code) hint.Text += "\n" + detail;
        }

        /// <summary>
        /// Maps result codes to user messages, grouping codes that share the same advice. Codes
        /// starting with "catalog_" or "driver_hash" match by prefix. Any other string, including
        /// an exception message passed by InstallNow, falls through to the generic message with the
        /// raw text appended.
        /// </summary>
        private string Error(string code)
        {
            if (code == "driver_publisher_confirmation_required")
                return T("Windows 仍要求确认驱动发布者。请查看是否有安全确认窗口；若没有，请发送日志。", "Windows aún requiere confirmar el editor. Compruebe si hay un aviso de seguridad; si no aparece, envíe el registro.");
            if (code == "driver_install_cancelled")
                return T("已取消 Windows 驱动确认，安装已停止。", "Se ha cancelado la confirmación de Windows. Instalación detenida.");
            if (code == "driver_stage_failed" || code == "driver_registration_failed" || code == "driver_stage_path_missing" || code == "driver_not_installed")
                return T("Windows 未完成驱动注册。请查看日志中的具体错误码。", "Windows no ha registrado el controlador. Consulte el código concreto en el registro.");
            if (code == "choose_device" || code == "invalid_usb_port" || code == "device_changed")
                return T("打印机连接发生变化。请插好 USB，重新检测并确认设备。", "La conexión USB ha cambiado. Conecte la impresora y vuelva a detectarla.");
            if (code == "usb_port_used_by_other_printer")
                return T("该 USB 端口已用于其他打印机。为避免影响小票机，请选择标签机的端口。", "Este puerto USB ya pertenece a otra impresora. Elija el puerto de etiquetas para proteger la de tickets.");
            if (code == "queue_name_conflict" || code == "existing_driver_mismatch")
                return T("现有同名队列与标签机不匹配。为保留原设置，安装已停止。", "La cola existente no corresponde a esta etiqueta. Se ha detenido la instalación para conservarla.");
            if (code == "printer_busy") return T("标签队列还有任务。请等它完成后再配置。", "Hay trabajos pendientes. Espere a que terminen antes de configurar.");
            if (code == "installer_busy") return T("另一份标签安装器正在工作，请等待完成。", "Ya hay otra instalación de etiquetas en curso. Espere a que termine.");
            if (code == "driver_install_timeout" || code == "installation_still_running")
                return T("驱动安装仍未确认结束，请先等待，不要重复安装。", "La instalación del controlador aún no se ha confirmado. Espere antes de repetirla.");
            if (code == "rollback_failed") return T("未能完整恢复原队列。请先查看日志并联系安装人员。", "No se ha restaurado toda la cola. Revise el registro con el instalador.");
            if (code == "driver_size_rejected" || code == "paper_verify_failed" || code == "driver_mode_rejected")
                return T("驱动没有接受此标签尺寸，已尝试恢复原设置。请查看日志。", "El controlador no ha aceptado este tamaño. Se ha intentado restaurar la configuración anterior. Revise el registro.");
            if (code.StartsWith("catalog_") || code.StartsWith("driver_hash") || code == "driver_publisher_invalid")
                return T("驱动完整性或签名检查未通过，安装已停止。请重新获取完整安装包。", "El controlador no supera la verificación. Obtenga de nuevo el paquete completo.");
            return T("安装未完成，请重新检测后再试。详情：", "Instalación no completada. Vuelva a detectar la impresora. Detalle: ") + code;
        }

        /// <summary>
        /// Leaves the queue, driver and plan untouched; it only sends one raster job built from the
        /// test image to the printer.
        /// </summary>
        private async System.Threading.Tasks.Task TestOne()
        {
            if (busy || preview) return;
            SetBusy(true);
            state.Text = T("正在发送一张测试标签…", "Enviando una etiqueta de prueba…");
            try
            {
                int job = await System.Threading.Tasks.Task.Run(() =>
                {
                    // The image is created and disposed inside the task; Raw returns the job
                    // number shown to the user below.
                    using (var image = Program.TestImage()) return PrinterNative.Raw(LabelProfile.RasterJob(Program.Packed(image)), "DALRERIX - ONE 32x19 mm label");
                });
                state.Text = T("测试标签已进入打印队列，请检查实物。任务号：", "Etiqueta en la cola. Compruebe el papel. Trabajo: ") + job;
                state.ForeColor = Color.FromArgb(21, 113, 72);
            }
            catch (Exception ex)
            {
                // The failure text asks the user to check the queue first, because a job may
                // already have been sent when the exception was raised.
                state.Text = T("打印结果未确认，请先检查队列和纸张，避免重复出纸。 ", "Impresión sin confirmar. Revise la cola y el papel antes de repetir. ") + ex.Message;
                state.ForeColor = Color.Firebrick;
            }
            finally { SetBusy(false); }
        }
    }
}

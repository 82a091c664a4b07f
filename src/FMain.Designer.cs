namespace ObveZa
{
    partial class FMain
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.panelTop = new System.Windows.Forms.Panel();
            this.button_grid = new System.Windows.Forms.Button();
            this.button_meter = new System.Windows.Forms.Button();
            this.panelContent = new System.Windows.Forms.Panel();
            this.flowPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.panelTop.SuspendLayout();
            this.panelContent.SuspendLayout();
            this.SuspendLayout();
            // 
            // panelTop
            // 
            this.panelTop.BackColor = System.Drawing.Color.FromArgb(45, 62, 92);
            this.panelTop.Controls.Add(this.button_grid);
            this.panelTop.Controls.Add(this.button_meter);
            this.panelTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelTop.Location = new System.Drawing.Point(0, 0);
            this.panelTop.Name = "panelTop";
            this.panelTop.Size = new System.Drawing.Size(1200, 50);
            this.panelTop.TabIndex = 0;
            // 
            // button_grid
            // 
            this.button_grid.BackColor = System.Drawing.Color.FromArgb(0, 174, 219);
            this.button_grid.FlatAppearance.BorderSize = 0;
            this.button_grid.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this.button_grid.ForeColor = System.Drawing.Color.White;
            this.button_grid.Location = new System.Drawing.Point(124, 6);
            this.button_grid.Name = "button_grid";
            this.button_grid.Size = new System.Drawing.Size(100, 39);
            this.button_grid.TabIndex = 1;
            this.button_grid.Text = "表格显示";
            this.button_grid.UseVisualStyleBackColor = false;
            this.button_grid.Click += new System.EventHandler(this.button_grid_Click);
            // 
            // button_meter
            // 
            this.button_meter.BackColor = System.Drawing.Color.FromArgb(0, 174, 219);
            this.button_meter.FlatAppearance.BorderSize = 0;
            this.button_meter.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this.button_meter.ForeColor = System.Drawing.Color.White;
            this.button_meter.Location = new System.Drawing.Point(12, 6);
            this.button_meter.Name = "button_meter";
            this.button_meter.Size = new System.Drawing.Size(100, 39);
            this.button_meter.TabIndex = 0;
            this.button_meter.Text = "仪表显示";
            this.button_meter.UseVisualStyleBackColor = false;
            this.button_meter.Click += new System.EventHandler(this.button_meter_Click);
            // 
            // panelContent
            // 
            this.panelContent.Controls.Add(this.flowPanel);
            this.panelContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panelContent.Location = new System.Drawing.Point(0, 50);
            this.panelContent.Name = "panelContent";
            this.panelContent.Size = new System.Drawing.Size(1200, 650);
            this.panelContent.TabIndex = 1;
            // 
            // flowPanel
            // 
            this.flowPanel.AutoScroll = true;
            this.flowPanel.BackColor = System.Drawing.Color.FromArgb(234, 234, 234);
            this.flowPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.flowPanel.Location = new System.Drawing.Point(0, 0);
            this.flowPanel.Name = "flowPanel";
            this.flowPanel.Size = new System.Drawing.Size(1200, 650);
            this.flowPanel.TabIndex = 0;
            // 
            // FMain
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(1200, 700);
            this.Controls.Add(this.panelContent);
            this.Controls.Add(this.panelTop);
            this.Name = "FMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "温控仪表监控";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FMain_FormClosing);
            this.Load += new System.EventHandler(this.FMain_Load);
            this.panelTop.ResumeLayout(false);
            this.panelContent.ResumeLayout(false);
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Panel panelTop;
        private System.Windows.Forms.Button button_grid;
        private System.Windows.Forms.Button button_meter;
        private System.Windows.Forms.Panel panelContent;
        private System.Windows.Forms.FlowLayoutPanel flowPanel;
    }
}

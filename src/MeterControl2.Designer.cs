namespace ObveZa
{
    partial class MeterControl2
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
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }


        #region 组件设计器生成的代码
        /// <summary>
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.tx_pv = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.alm2 = new System.Windows.Forms.Label();
            this.alm1 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.Label_mtype = new System.Windows.Forms.Label();
            this.text_meterName = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // tx_pv
            // 
            this.tx_pv.BackColor = System.Drawing.Color.FromArgb(230, 246, 248);
            this.tx_pv.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.tx_pv.Font = new System.Drawing.Font("Arial", 30F);
            this.tx_pv.Location = new System.Drawing.Point(52, 80);
            this.tx_pv.Name = "tx_pv";
            this.tx_pv.Size = new System.Drawing.Size(266, 70);
            this.tx_pv.TabIndex = 10;
            this.tx_pv.Text = "999.9";
            this.tx_pv.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            // 
            // label4
            // 
            this.label4.Font = new System.Drawing.Font("Arial", 12F);
            this.label4.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.label4.Location = new System.Drawing.Point(52, 54);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(145, 25);
            this.label4.TabIndex = 9;
            this.label4.Text = "PV";
            this.label4.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // alm2
            // 
            this.alm2.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm2.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm2.Location = new System.Drawing.Point(235, 160);
            this.alm2.Name = "alm2";
            this.alm2.Size = new System.Drawing.Size(79, 25);
            this.alm2.TabIndex = 12;
            this.alm2.Text = "ALM2";
            this.alm2.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // alm1
            // 
            this.alm1.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.alm1.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.alm1.Location = new System.Drawing.Point(49, 160);
            this.alm1.Name = "alm1";
            this.alm1.Size = new System.Drawing.Size(79, 25);
            this.alm1.TabIndex = 11;
            this.alm1.Text = "ALM1";
            this.alm1.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // button3
            // 
            this.button3.BackColor = System.Drawing.Color.FromArgb(0, 174, 219);
            this.button3.FlatAppearance.BorderSize = 0;
            this.button3.Font = new System.Drawing.Font("微软雅黑", 9F, System.Drawing.FontStyle.Bold);
            this.button3.ForeColor = System.Drawing.Color.White;
            this.button3.Location = new System.Drawing.Point(125, 197);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(100, 39);
            this.button3.TabIndex = 16;
            this.button3.Text = "设定参数";
            this.button3.UseVisualStyleBackColor = false;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // Label_mtype
            // 
            this.Label_mtype.Font = new System.Drawing.Font("微软雅黑", 10.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.Label_mtype.Location = new System.Drawing.Point(212, 14);
            this.Label_mtype.Name = "Label_mtype";
            this.Label_mtype.Size = new System.Drawing.Size(155, 30);
            this.Label_mtype.TabIndex = 18;
            this.Label_mtype.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // text_meterName
            // 
            this.text_meterName.BackColor = System.Drawing.Color.FromArgb(227, 227, 227);
            this.text_meterName.Font = new System.Drawing.Font("宋体", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.text_meterName.ForeColor = System.Drawing.Color.FromArgb(45, 60, 80);
            this.text_meterName.Location = new System.Drawing.Point(20, 14);
            this.text_meterName.Name = "text_meterName";
            this.text_meterName.Size = new System.Drawing.Size(186, 30);
            this.text_meterName.TabIndex = 17;
            this.text_meterName.Enter += new System.EventHandler(this.text_meterName_Enter);
            this.text_meterName.Leave += new System.EventHandler(this.text_meterName_Leave);
            // 
            // MeterControl2
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Transparent;
            this.Controls.Add(this.Label_mtype);
            this.Controls.Add(this.text_meterName);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.alm2);
            this.Controls.Add(this.alm1);
            this.Controls.Add(this.tx_pv);
            this.Controls.Add(this.label4);
            this.Name = "MeterControl2";
            this.Size = new System.Drawing.Size(384, 250);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label tx_pv;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label alm2;
        private System.Windows.Forms.Label alm1;
        private System.Windows.Forms.Button button3;
        private System.Windows.Forms.Label Label_mtype;
        private System.Windows.Forms.TextBox text_meterName;
    }
}

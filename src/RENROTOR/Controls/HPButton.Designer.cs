namespace RENROTOR.Controls {
    partial class HPButton {
        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent() {
            this.MouseEnter += new System.EventHandler(this.HPButton_MouseEnter);
            this.MouseLeave += new System.EventHandler(this.HPButton_MouseLeave);
            this.GotFocus += new System.EventHandler(this.HPButton_GotFocus);
            this.LostFocus += new System.EventHandler(this.HPButton_LostFocus);
            this.EnabledChanged += new System.EventHandler(this.HPButton_EnabledChanged);

            this.SetNormalColor();
            this.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold);
        }

        #endregion
    }
}

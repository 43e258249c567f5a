/*
 * Shows a window with one tree view of setting names built entirely in code. Nodes carry no values
 * and no handlers, so the form only displays this hierarchy.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using System.Net.Sockets;

namespace UniTerm
{
    public class ConfigForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private TreeView treeView1;

        public ConfigForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Leaf nodes are created before their groups because each group's constructor takes its
        /// children array.
        /// </summary>
        private void InitializeComponent()
        {
            System.Windows.Forms.TreeNode treeNode1 = new System.Windows.Forms.TreeNode("Enable GPRS");
            System.Windows.Forms.TreeNode treeNode2 = new System.Windows.Forms.TreeNode("APN");
            System.Windows.Forms.TreeNode treeNode3 = new System.Windows.Forms.TreeNode("Password");
            System.Windows.Forms.TreeNode treeNode4 = new System.Windows.Forms.TreeNode("Server1 address");
            System.Windows.Forms.TreeNode treeNode5 = new System.Windows.Forms.TreeNode("GPRS settings", new System.Windows.Forms.TreeNode[] {
            treeNode1,
            treeNode2,
            treeNode3,
            treeNode4});
            System.Windows.Forms.TreeNode treeNode6 = new System.Windows.Forms.TreeNode("Enable inputs");
            System.Windows.Forms.TreeNode treeNode7 = new System.Windows.Forms.TreeNode("Input settings", new System.Windows.Forms.TreeNode[] {
            treeNode6});
            System.Windows.Forms.TreeNode treeNode8 = new System.Windows.Forms.TreeNode("Easy2", new System.Windows.Forms.TreeNode[] {
            treeNode5,
            treeNode7});
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.SuspendLayout();
            // 
            // treeView1
            // 
            this.treeView1.Location = new System.Drawing.Point(12, 12);
            this.treeView1.Name = "treeView1";
            treeNode1.ForeColor = System.Drawing.Color.Red;
            treeNode1.Name = "Node3";
            treeNode1.Text = "Enable GPRS";
            treeNode2.Name = "Node4";
            treeNode2.Text = "APN";
            treeNode3.Name = "Node5";
            treeNode3.Text = "Password";
            treeNode4.Name = "Node6";
            treeNode4.Text = "Server1 address";
            treeNode5.Name = "Node1";
            treeNode5.Text = "GPRS settings";
            treeNode6.Name = "Node7";
            treeNode6.Text = "Enable inputs";
            treeNode7.Name = "Node2";
            treeNode7.Text = "Input settings";
            treeNode8.Name = "";
            treeNode8.Text = "Easy2";
            this.treeView1.Nodes.AddRange(new System.Windows.Forms.TreeNode[] {
            treeNode8});
            this.treeView1.Size = new System.Drawing.Size(268, 249);
            this.treeView1.TabIndex = 0;
            // 
            // ConfigForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Controls.Add(this.treeView1);
            this.Name = "ConfigForm";
            this.Text = "ConfigForm";
            this.ResumeLayout(false);
        }
    }
}

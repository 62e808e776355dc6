using System;
using System.ComponentModel;
using System.Drawing;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using Zaltavex.OutlookConnectorDefs.Objects;
using Setup.Core;

namespace DeployOutlookAddIn.Forms
{
    public class FormViewCertificate : Form
    {
        private IContainer components;

        public FormViewCertificate(CertificateInfo certificateInfo)
        {
            InitializeComponent();
            DisplayCertificate(certificateInfo);
        }

        private DeployOutlookAddIn.Controls.CustomRichTextBox rtbCertificate;

        private void DisplayCertificate(CertificateInfo certificateInfo)
        {
            rtbCertificate.BackColor = Color.White;

            rtbCertificate.AppendText(string.Format("Target hostname: {0}", certificateInfo.CertificateHostname));
            rtbCertificate.AppendText(DoubleLine());

            rtbCertificate.AppendText(string.Format("Issued on: {0}", certificateInfo.NotValidBefore));
            rtbCertificate.AppendText(SingleLine());

            rtbCertificate.AppendText(string.Format("Expires on: {0}", certificateInfo.NotValidAfter));
            rtbCertificate.AppendText(DoubleLine());

            var owner = certificateInfo.Owner;
            PrintAuthorityDetails(owner, "Owner");

            rtbCertificate.AppendText(SingleLine());

            var issuer = certificateInfo.Issuer;
            PrintAuthorityDetails(issuer, "Issuer");

            if (certificateInfo.ChainStatus != X509ChainStatusFlags.NoError)
            {
                rtbCertificate.AppendText(SingleLine());
                rtbCertificate.AppendText("Problems found:");
                EvaluateChainStatus(certificateInfo.ChainStatus);
            }
        }

        private bool FlagsContains(X509ChainStatusFlags source, X509ChainStatusFlags question)
        {
            return (source & question) == question;
        }

        private void EvaluateChainStatus(X509ChainStatusFlags chainStatusFlags)
        {
            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.CtlNotSignatureValid))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_CtlNotSignatureValid", false));
            }
            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.CtlNotTimeValid))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_CtlNotTimeValid", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.CtlNotValidForUsage))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_CtlNotValidForUsage", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.Cyclic))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_Cyclic", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.HasExcludedNameConstraint))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_HasExcludedNameConstraint", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.HasNotDefinedNameConstraint))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_HasNotDefinedNameConstraint", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.HasNotPermittedNameConstraint))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_HasNotPermittedNameConstraint", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.HasNotSupportedNameConstraint))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_HasNotSupportedNameConstraint", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.InvalidBasicConstraints))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_InvalidBasicConstraints", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.InvalidExtension))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_InvalidExtension", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.InvalidNameConstraints))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_InvalidNameConstraints", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.InvalidPolicyConstraints))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_InvalidPolicyConstraints", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.NoIssuanceChainPolicy))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_NoIssuanceChainPolicy", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.NotSignatureValid))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_NotSignatureValid", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.NotTimeNested))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_NotTimeNested", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.NotTimeValid))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_NotTimeValid", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.NotValidForUsage))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_NotValidForUsage", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.OfflineRevocation))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_OfflineRevocation", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.PartialChain))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_PartialChain", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.RevocationStatusUnknown))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_RevocationStatusUnknown", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.Revoked))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_Revoked", false));
            }

            if (FlagsContains(chainStatusFlags, X509ChainStatusFlags.UntrustedRoot))
            {
                rtbCertificate.AppendText(Localizer.Instance.GetText("CERT_INFO_FLAGS_UntrustedRoot", false));
            }            
        }

        private void PrintAuthorityDetails(CertificateInfo.AuthorityDetails details, string who)
        {
            var beginningFormat = string.Format("{0}: {{0}}", who);

            PrintToBox(beginningFormat, details.CommonName);
            PrintToBox("E-mail address: {0}", details.Email);
            PrintToBox("Locality: {0}", details.Locality);
            PrintToBox("State of residence: {0}", details.StateOfResidence);
            PrintToBox("Organization: {0}", details.Organization);
            PrintToBox("Organization unit: {0}", details.OrganizationUnit);
            PrintToBox("Country of residence: {0}", details.Country);
            PrintToBox("Street: {0}", details.Street);
            PrintToBox("Distinguished name: {0}", details.CompleteDistinguishedName);
        }

        private void PrintToBox(string prescript, string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                rtbCertificate.AppendText(string.Format("{0}{1}", string.Format(prescript, data), Environment.NewLine));
            }
        }

        private string SingleLine()
        {
            return string.Format("{0}", Environment.NewLine);
        }

        private string DoubleLine()
        {
            return string.Format("{0}{0}", Environment.NewLine);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
        private void InitializeComponent()
        {
            this.rtbCertificate = new DeployOutlookAddIn.Controls.CustomRichTextBox();
            this.SuspendLayout();
            // 
            // richTextBox1
            // 
            this.rtbCertificate.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.rtbCertificate.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rtbCertificate.Location = new System.Drawing.Point(0, 0);
            this.rtbCertificate.Name = "richTextBox1";
            this.rtbCertificate.ReadOnly = true;
            this.rtbCertificate.Size = new System.Drawing.Size(284, 372);
            this.rtbCertificate.TabIndex = 0;
            this.rtbCertificate.Text = "";
            // 
            // FormViewCertificate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(284, 372);
            this.Controls.Add(this.rtbCertificate);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormViewCertificate";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "FormViewCertificate";
            this.ResumeLayout(false);
        }
    }
}

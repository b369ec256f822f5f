/*
 * Shows a window where the user sets up how a PDF will be signed: visibility, encryption,
 * timestamp server, signature type and image, page, and where the signature box sits on the page.
 * The constructor copies values from the given PdfSigner, then overrides them with the last
 * settings saved as JSON in the user's application-data folder, and renders the chosen page.
 * PreviewPage scales the rendered page to fit the preview panel and keeps that factor in
 * scaleRatio. btnApply_Click uses scaleRatio to turn the on-screen selection back into PDF
 * coordinates, writes everything into the same PdfSigner, and saves a copy for next time. Callers
 * read IsApplyConfig and GetSignatureConfig after the window closes.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using PrivoRio.Common;
using PrivoRio.Properties;
using PrivoRio.Signatures;

using PDFLibNet;

using SelectionControls;

namespace PrivoRio
{
    public class PdfAdvancedOption : Form
    {
        /// <summary>
        /// Settings object shared with the caller; handlers write into it directly, so it must be
        /// set before any checkbox or page event fires.
        /// </summary>
        private PdfSigner pdfSigner;

        /// <summary>
        /// Created on the first PreviewPage call and loaded once from that signer's bytes; later
        /// previews reuse the same document.
        /// </summary>
        private PDFWrapper pdfWrapper;

        /// <summary>
        /// One-based page shown in the preview; PreviewPage only stores values inside
        /// 1..NumberOfPages.
        /// </summary>
        private int currentPage = 1; // current page number

        /// <summary>
        /// Full-size image picked in btnSelectImage_Click; pictureBox1 holds only a shrunk copy.
        /// Null means no image was picked in this window.
        /// </summary>
        private Bitmap originalBitmap = null;

        /// <summary>
        /// Preview pixels per PDF unit from the last PreviewPage call; btnApply_Click divides the
        /// selection by it.
        /// </summary>
        private float scaleRatio;

        /// <summary>
        /// Encryption password held for btnApply_Click; an empty value turns encryption off when
        /// the settings are applied.
        /// </summary>
        private string password;

        /// <summary>
        /// True only once btnApply_Click has run; Exit and closing the window clear it.
        /// </summary>
        private bool isApplyConfig;

        private System.ComponentModel.IContainer components;
        private Button btnApply;
        private TableLayoutPanel tableLayoutPanelMain;
        private TableLayoutPanel tableLayoutPanelContent;
        private GroupBox groupBoxPreview;
        private TableLayoutPanel tableLayoutPanelOptions;
        private GroupBox groupBoxAppearance;
        private TableLayoutPanel tableLayoutPanelAppearance;
        private TableLayoutPanel tableLayoutPanel13;
        private Button btnReset;
        private Button btnSelectImage;
        private Label lblSelectImage;
        private TableLayoutPanel tableLayoutPanelSamplePreview;
        private Panel panelSample;
        private TableLayoutPanel tableLayoutPanelSample;
        private Label lbDisplaySignInfo;
        private PictureBox pictureBox1;
        private TableLayoutPanel tableLayoutPanelSignatureType;
        private ComboBox cmbSignatureType;
        private Label lblSignatureType;
        private GroupBox groupBoxGeneral;
        private TableLayoutPanel tableLayoutPanelGeneral;
        private CheckBox chkIsVisible;
        private CheckBox cbxIsEncryptFile;
        private TableLayoutPanel tableLayoutPanelDisplayInfo;
        private CheckBox chkDisplayUnitLocation;
        private CheckBox chkDisplaySignerCompany;
        private CheckBox chkDisplaySignTime;
        private CheckBox chkDisplayEmail;
        private CheckBox chkTsa;
        private TableLayoutPanel tableLayoutPanel7;
        private TextBox txtTsaPassword;
        private TextBox txtTsaUsername;
        private TextBox txtTsaUrl;
        private Label lblTsaUrl;
        private Label lblTsaUsername;
        private Label lblTsaPassword;
        private GroupBox groupBoxPosition;
        private TableLayoutPanel tableLayoutPanelPosition;
        private TableLayoutPanel tableLayoutPanelCorners;
        private TableLayoutPanel tableLayoutPanelPage;
        private NumericUpDown numericUpDown1;
        private TableLayoutPanel tableLayoutPanelButtons;
        private Button btnExit;
        private TableLayoutPanel tableLayoutPanelPreview;
        private TableLayoutPanel tableLayoutPanelNavigation;
        private Button btnPreviousSizeUp;
        private Button btnNextSizeUp;
        private RadioButton rdoTopRight;
        private RadioButton rdoTopLeft;
        private RadioButton rdoBottomRight;
        private RadioButton rdoBottomLeft;
        private TableLayoutPanel tableLayoutPanelTextSize;
        private Label lblSignatureSize;
        private TextBox txtSignatureSize;
        private Label lblPage;
        private Panel Panel_SignPreview;
        private ResizableSelectionBox pbVisibleDigitalSign;
        private TableLayoutPanel tableLayoutPanelValidation;
        private CheckBox cbxDSLTAdd;

        /// <summary>
        /// Reads and writes the encryption password that btnApply_Click copies into the signer.
        /// </summary>
        public string _password
        {
            get { return this.password; }
            set { this.password = value; }
        }

        /// <summary>
        /// Lets the caller tell Apply apart from Exit or closing the window.
        /// </summary>
        public bool IsApplyConfig
        {
            get { return this.isApplyConfig; }
            set { this.isApplyConfig = value; }
        }

        /// <summary>
        /// Builds the controls without a signer; any handler that touches pdfSigner needs the other
        /// constructor.
        /// </summary>
        public PdfAdvancedOption()
        {
            this.currentPage = 1;
            this.InitializeComponent();
        }

        /// <summary>
        /// Field setup comes before InitializeComponent so that handlers fired by the assignments
        /// below can already use pdfSigner.
        /// </summary>
        public PdfAdvancedOption(PdfSigner pdfSigner)
        {
            this.currentPage = 1;
            this.pdfSigner = pdfSigner;
            this.InitializeComponent();

            this.WindowState = FormWindowState.Maximized;
            this.Panel_SignPreview.AutoScroll = true;

            this.IsApplyConfig = false;

            // Moving from no selection to index 0 raises cmbSignatureType_SelectedIndexChanged,
            // which fills the sample text and checks the validation box.
            this.cmbSignatureType.SelectedIndex = 0;

            if (pdfSigner != null)
            {
                // Checking this raises cbxIsEncryptFile_CheckedChanged, so the password dialog can
                // open while the form is still being built.
                this.cbxIsEncryptFile.Checked = pdfSigner.IsEncyptFile;

                this.chkIsVisible.Checked = pdfSigner.SigVisible;
                // The checkbox handler only fires on a change, so the display options are also
                // unchecked and disabled here for a signer that starts hidden.
                if (!this.chkIsVisible.Checked)
                {
                    // UI - fix default value
                    this.chkDisplaySignerCompany.Checked = false;
                    this.chkDisplaySignerCompany.Enabled = false;
                    this.chkDisplaySignTime.Checked = false;
                    this.chkDisplaySignTime.Enabled = false;
                    this.chkDisplayUnitLocation.Checked = false;
                    this.chkDisplayUnitLocation.Enabled = false;
                    this.chkDisplayEmail.Checked = false;
                    this.chkDisplayEmail.Enabled = false;
                }

                // TSA
                if (!string.IsNullOrEmpty(pdfSigner.TsaUrl))
                {
                    this.chkTsa.Checked = true;
                    this.txtTsaUrl.Text = pdfSigner.TsaUrl;
                    if (!string.IsNullOrEmpty(pdfSigner.TsaUsername))
                    {
                        this.txtTsaUsername.Text = pdfSigner.TsaUsername;
                    }
                    if (!string.IsNullOrEmpty(pdfSigner.TsaPassword))
                    {
                        this.txtTsaPassword.Text = pdfSigner.TsaPassword;
                    }
                }
                else
                {
                    // With no timestamp URL, the URL, username and password fields stay disabled
                    // until chkTsa is checked.
                    this.tableLayoutPanel7.Enabled = false;
                }

                // Maximum is raised first because Value may not exceed it; each Value change runs
                // numericUpDown1_ValueChanged and renders that page.
                this.numericUpDown1.Maximum = pdfSigner.PdfReader.NumberOfPages;
                this.numericUpDown1.Value = pdfSigner.page > 0 ? pdfSigner.page : 1;
                int totalNumPages = pdfSigner.PdfReader.NumberOfPages;
                // Keeps the page no higher than the document's page count.
                this.numericUpDown1.Value = this.numericUpDown1.Value < totalNumPages ? this.numericUpDown1.Value : totalNumPages;
               
                // Saved settings from the last Apply; when no data comes back, the values from
                // pdfSigner stay.
                byte[] jsonData = FileUtils.ReadFileToByte(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Settings.APP_DATA_FOLDER +
                    Settings.FILE_PDF_OPTION_CONFIG);
                if (jsonData != null)
                {
                    // Decodes with Encoding.Default, the same encoding btnApply_Click writes with.
                    string jsonString = Encoding.Default.GetString(jsonData);
                    // Any failure while restoring is logged and ends the restore; fields set
                    // before the failure keep their restored values.
                    try
                    {
                        if (!string.IsNullOrEmpty(jsonString)) {
                            PdfSigner tmpPdfSigner = JsonConvert.DeserializeObject<PdfSigner>(jsonString);
                            if (tmpPdfSigner != null)
                            {
                                // Saved values replace the ones just copied from pdfSigner.
                                this.cbxIsEncryptFile.Checked = tmpPdfSigner.IsEncyptFile;
                                this.chkIsVisible.Checked = tmpPdfSigner.SigVisible;
                                this.chkDisplaySignerCompany.Checked = tmpPdfSigner.SigSignerVisible;
                                this.chkDisplaySignTime.Checked = tmpPdfSigner.SigSigningTimeVisible;
                                this.chkDisplayUnitLocation.Checked = tmpPdfSigner.SigPositionVisible;
                                this.chkDisplayEmail.Checked = tmpPdfSigner.SigEmailVisible;

                                // TSA
                                if (!string.IsNullOrEmpty(tmpPdfSigner.TsaUrl))
                                {
                                    this.chkTsa.Checked = true;
                                    this.txtTsaUrl.Text = tmpPdfSigner.TsaUrl;
                                    if (!string.IsNullOrEmpty(tmpPdfSigner.TsaUsername))
                                    {
                                        this.txtTsaUsername.Text = tmpPdfSigner.TsaUsername;
                                    }
                                    if (!string.IsNullOrEmpty(tmpPdfSigner.TsaPassword))
                                    {
                                        this.txtTsaPassword.Text = tmpPdfSigner.TsaPassword;
                                    }
                                }
                                else
                                {
                                    this.tableLayoutPanel7.Enabled = false;
                                }
                                
                                // Saved page 3 in a 5-page file shows page 3; saved page 8 shows
                                // page 5.
                                if (tmpPdfSigner.page < totalNumPages)
                                {
                                    this.numericUpDown1.Value = tmpPdfSigner.page;
                                }
                                else
                                {
                                    this.numericUpDown1.Value = totalNumPages;
                                }
                                // The type is set before the validation box because the type
                                // handler forces that box on or off; the saved value then wins.
                                this.cmbSignatureType.SelectedIndex = (int)tmpPdfSigner.SigType;
                                this.txtSignatureSize.Text = tmpPdfSigner.SigTextSize.ToString();
                                this.cbxDSLTAdd.Checked = tmpPdfSigner.ValidationOption;
                                if (!string.IsNullOrEmpty(tmpPdfSigner.ImageBase64))
                                {
                                    // The sample box shows the reduced image that was saved from
                                    // pictureBox1.
                                    MemoryStream memoryStream = new MemoryStream(Convert.FromBase64String(tmpPdfSigner.ImageResizeBase64));
                                    this.pictureBox1.Image = Image.FromStream(memoryStream);
                                }
                                // The saved rectangle holds preview pixels as X, Y, width and
                                // height, as written at the end of btnApply_Click, so it goes
                                // straight back to the selection box.
                                this.pbVisibleDigitalSign.SetSelection(new Rectangle(
                                    tmpPdfSigner.llx,
                                    tmpPdfSigner.lly,
                                    tmpPdfSigner.urx,
                                    tmpPdfSigner.ury
                                ));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Utils.LOG("LoadLastConfig", ex.Message);
                    }
                }

                // The page changes above already updated currentPage through
                // numericUpDown1_ValueChanged, so this renders the page the spinner shows.
                this.PreviewPage(pdfSigner, this.currentPage);

            }
        }

        /// <summary>
        /// Returns the selection in preview pixels, not PDF units.
        /// </summary>
        public Rectangle GetCurrentRectangle()
        {
            return this.pbVisibleDigitalSign.GetSelection();
        }

        /// <summary>
        /// Renders one page into the selection box, scaled to fit Panel_SignPreview, and leaves the
        /// page number, currentPage and scaleRatio matching that page.
        /// </summary>
        public void PreviewPage(PdfSigner signer, int currentPage)
        {
            var reader = signer.PdfReader;
            this.numericUpDown1.Maximum = reader.NumberOfPages;
            this.numericUpDown1.Minimum = (decimal)1;

            // A page out of range changes nothing, which is how the previous and next buttons stop
            // at the first and last page.
            if (currentPage > reader.NumberOfPages || currentPage < 1)
            {
                return;
            }
            this.currentPage = currentPage;
            // If the value differs, this raises numericUpDown1_ValueChanged, which re-enters
            // PreviewPage for the same page before this call goes on.
            this.numericUpDown1.Value = (decimal)currentPage;

            iTextSharp.text.Rectangle pageSize = new iTextSharp.text.Rectangle(100, 100, 100, 100);
            try
            {
                // If the page size can't be read, the error is logged and the preview is left as
                // it was.
                pageSize = reader.GetPageSize(Convert.ToInt32(this.numericUpDown1.Value));
            }
            catch (Exception ex)
            {
                Utils.LOG("PreviewPage", ex.Message);
                return;
            }
            // Sizes the box to the page in PDF units so it can be centered before the scaled image
            // replaces that size.
            this.pbVisibleDigitalSign.Height = Convert.ToInt32(pageSize.Height);
            this.pbVisibleDigitalSign.Width = Convert.ToInt32(pageSize.Width);
            this.pbVisibleDigitalSign.Left = (this.pbVisibleDigitalSign.Parent.Width - this.pbVisibleDigitalSign.Width) / 2;

            this.pbVisibleDigitalSign.Location = new Point(
                ((this.Panel_SignPreview.Width / 2) - (this.pbVisibleDigitalSign.Size.Width / 2)),
                ((this.Panel_SignPreview.Height / 2) - (this.pbVisibleDigitalSign.Size.Height / 2))
                );
            this.pbVisibleDigitalSign.Anchor = AnchorStyles.None;

            if (this.pdfWrapper == null)
            {
                this.pdfWrapper = new PDFWrapper();

                var msIn = new MemoryStream(signer.pdfBytes);
                this.pdfWrapper.LoadPDF(msIn);
            }
          
            this.pdfWrapper.CurrentPage = currentPage;

            // The page is rendered before PageWidth and PageHeight are read for the scale ratio.
            this.pdfWrapper.RenderPage(this.pbVisibleDigitalSign.Handle);
            this.pdfWrapper.RenderPage(IntPtr.Zero);
            // Fits the page in both directions: a 715 x 747 panel and a 612 x 792 page give
            // min(1.168, 0.943) = 0.943, and an image of 577 x 747.
            float rateScale = GetScaleRatio(this.Panel_SignPreview.Width, this.Panel_SignPreview.Height, this.pdfWrapper.PageWidth, this.pdfWrapper.PageHeight);
            this.scaleRatio = rateScale;

            Bitmap pageImage = new Bitmap(this.pdfWrapper.PageWidth, this.pdfWrapper.PageHeight);
            this.pdfWrapper.ClientBounds = new Rectangle(0, 0, this.pdfWrapper.PageWidth, this.pdfWrapper.PageHeight);
            // The page is drawn at full size through a device context; ReleaseHdc in finally frees
            // it even if drawing throws, before the Graphics is disposed.
            using (Graphics g = Graphics.FromImage(pageImage))
            {
                IntPtr hDC = g.GetHdc();
                try
                {
                    this.pdfWrapper.DrawPageHDC(hDC);
                }
                finally
                {
                    g.ReleaseHdc();
                }
            }
            // The old image is disposed only after the box has its new one, so the box never
            // paints a disposed image.
            Image shownImage = this.pbVisibleDigitalSign.Image;
            this.pbVisibleDigitalSign.Image = ResizeBitmap(pageImage, (int)(this.pdfWrapper.PageWidth * rateScale), (int)(this.pdfWrapper.PageHeight * rateScale));
            if (shownImage != null)
            {
                shownImage.Dispose();
            }
            // ResizeBitmap hands back the same bitmap when a size is zero or less; then it is in
            // use and must not be disposed.
            if (this.pbVisibleDigitalSign.Image != pageImage)
            {
                pageImage.Dispose();
            }
            // The box takes the scaled image's size, so selection coordinates are in the same
            // pixels that scaleRatio converts.
            this.pbVisibleDigitalSign.ClientBounds = new Rectangle(0, 0, this.pbVisibleDigitalSign.Image.Width, this.pbVisibleDigitalSign.Image.Height);
            this.pbVisibleDigitalSign.Width = this.pbVisibleDigitalSign.Image.Width;
            this.pbVisibleDigitalSign.Height = this.pbVisibleDigitalSign.Image.Height;
        }

        /// <summary>
        /// Returns the largest factor that fits the source in the target; a zero source size gives
        /// an infinite ratio.
        /// </summary>
        private static float GetScaleRatio(float targetWidth, float targetHeight, float sourceWidth, float sourceHeight)
        {
            float heightRatio = targetHeight / sourceHeight;
            float widthRatio = targetWidth / sourceWidth;

            return Math.Min(heightRatio, widthRatio);
        }

        /// <summary>
        /// Draws source into a new bitmap of the given size. For a width or height of zero or less
        /// it returns source itself, so callers must check before disposing either one.
        /// </summary>
        private static Bitmap ResizeBitmap(Bitmap source, int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                return source;
            }

            Bitmap bitmap = new Bitmap(width, height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(source, 0, 0, width, height);
            }

            return bitmap;
        }

        /// <summary>
        /// Returns the same instance the form was given, changed in place by btnApply_Click.
        /// </summary>
        public PdfSigner GetSignatureConfig()
        {
            return this.pdfSigner;
        }
        
        /// <summary>
        /// Recenters the box in Panel_SignPreview after a page change or resize; the Location set
        /// below replaces the Left and Top set first.
        /// </summary>
        private void CenterPictureBox()
        {
            this.pbVisibleDigitalSign.Left = (this.pbVisibleDigitalSign.Parent.Width - this.pbVisibleDigitalSign.Width) / 2;
            this.pbVisibleDigitalSign.Top = 4;
            this.pbVisibleDigitalSign.ClientBounds = new Rectangle(0, 0, this.pbVisibleDigitalSign.Width, this.pbVisibleDigitalSign.Height);

            this.pbVisibleDigitalSign.Location = new Point(
                ((this.Panel_SignPreview.Width / 2) - (this.pbVisibleDigitalSign.Size.Width / 2)),
                ((this.Panel_SignPreview.Height / 2) - (this.pbVisibleDigitalSign.Size.Height / 2))
                );
            this.pbVisibleDigitalSign.Anchor = AnchorStyles.None;
        }

        /// <summary>
        /// Turns the preview selection into PDF coordinates, copies all options into pdfSigner,
        /// closes the form and saves a copy of the settings as JSON.
        /// </summary>
        private void btnApply_Click(object sender, EventArgs e)
        {
            Rectangle visibleRectangle = this.pbVisibleDigitalSign.GetSelection();

            //Because you currently get X,Y Cordinates from top
            //And to create the pdf you you need The cordinates from bottom
            
            this.pdfSigner.llx = (int)(visibleRectangle.X / scaleRatio);
            // Preview Y grows downward and PDF Y upward: with scaleRatio 0.943, box height 747 and
            // selection (100, 50, 200, 80), llx = 106, lly = (747 - 50 - 80) / 0.943 = 654, urx =
            // 106 + 212 = 318, ury = 654 + 84 = 738.
            int heightInPdfFile = (int)(this.pbVisibleDigitalSign.Height - visibleRectangle.Y - visibleRectangle.Height);
            this.pdfSigner.lly = (int)(heightInPdfFile / scaleRatio);
            this.pdfSigner.urx = this.pdfSigner.llx + (int)(visibleRectangle.Width / scaleRatio);
            this.pdfSigner.ury = this.pdfSigner.lly + (int)(visibleRectangle.Height / scaleRatio);
            // The page is never below 1.
            this.pdfSigner.page = (int)this.numericUpDown1.Value > 0 ? (int)this.numericUpDown1.Value : 1;
            if (this.chkTsa.Checked)
            {
                this.pdfSigner.TsaUrl = this.txtTsaUrl.Text.Trim();
                this.pdfSigner.TsaUsername = this.txtTsaUsername.Text.Trim();
                this.pdfSigner.TsaPassword = this.txtTsaPassword.Text.Trim();
            } else
            {
                // Only the URL is cleared; the username and password keep their earlier values.
                this.pdfSigner.TsaUrl = null;
            }

            if (!string.IsNullOrEmpty(this._password))
            {
                this.pdfSigner.EncryptPassword = this._password;
            } else
            {
                this.pdfSigner.IsEncyptFile = false;
            }

            this.pdfSigner.SigVisible = this.chkIsVisible.Checked;
            this.pdfSigner.SigSignerVisible = this.chkDisplaySignerCompany.Checked;
            this.pdfSigner.SigSigningTimeVisible = this.chkDisplaySignTime.Checked;
            this.pdfSigner.SigPositionVisible = this.chkDisplayUnitLocation.Checked;
            this.pdfSigner.SigEmailVisible = this.chkDisplayEmail.Checked;
            this.pdfSigner.SigType = (PDF_SIG_TYPE) this.cmbSignatureType.SelectedIndex;
            // Only the image types store an image. ImageResizeBase64 holds the preview copy;
            // ImageBase64 holds the picked original when there is one, otherwise the same preview
            // bytes.
            if (this.pdfSigner.SigType == PDF_SIG_TYPE.ImgAndDesc || this.pdfSigner.SigType == PDF_SIG_TYPE.ImgOnly)
            {
                MemoryStream ms = new MemoryStream();
                Image image = this.pictureBox1.Image;
                ImageConverter converter = new ImageConverter();
                byte[] resultImageBytes = (byte[])converter.ConvertTo(image, typeof(byte[]));
                this.pdfSigner.ImageBase64 = Convert.ToBase64String(resultImageBytes);
                this.pdfSigner.ImageResizeBase64 = Convert.ToBase64String(resultImageBytes);

                if (this.originalBitmap != null)
                {
                    byte[] originalBytes = (byte[])converter.ConvertTo(this.originalBitmap, typeof(byte[]));
                    this.pdfSigner.ImageBase64 = Convert.ToBase64String(originalBytes);
                }
            }
            this.pdfSigner.ValidationOption = this.cbxDSLTAdd.Checked;
            try
            {
                // Text that is not a whole number falls back to size 10.
                this.pdfSigner.SigTextSize = int.Parse(this.txtSignatureSize.Text);
            }
            catch (Exception)
            {
                this.pdfSigner.SigTextSize = 10;
            }
            
            this.Close();
            // Set after Close because PdfAdvancedOption_FormClosing clears the flag; setting it
            // earlier would let that handler undo it.
            this.IsApplyConfig = true;

            // Save config
            PdfSigner cpSigner = new PdfSigner();
            // The copy drops the document bytes, stream and reader so the JSON holds only
            // settings.
            cpSigner = this.pdfSigner.Clone();
            cpSigner.pdfBytes = null;
            cpSigner.InputStream = null;
            cpSigner.PdfReader = null;
            // Saves the raw preview rectangle (X, Y, width, height) instead of PDF coordinates;
            // the constructor passes these four values back to SetSelection.
            cpSigner.llx = visibleRectangle.X;
            cpSigner.lly = visibleRectangle.Y;
            cpSigner.urx = visibleRectangle.Width;
            cpSigner.ury = visibleRectangle.Height;
            string serializedSigner = JsonConvert.SerializeObject(cpSigner);
            string directoryPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Settings.APP_DATA_FOLDER;
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            FileUtils.WriteFileFromByte(Encoding.Default.GetBytes(serializedSigner),
                directoryPath + Settings.FILE_PDF_OPTION_CONFIG);
        }

        /// <summary>
        /// The four display options can be changed only while the signature is visible; their
        /// checked state is kept.
        /// </summary>
        private void chkIsVisible_CheckedChanged(object sender, EventArgs e)
        {
            this.chkDisplaySignerCompany.Enabled = this.chkIsVisible.Checked;
            this.chkDisplaySignTime.Enabled = this.chkIsVisible.Checked;
            this.chkDisplayUnitLocation.Enabled = this.chkIsVisible.Checked;
            this.chkDisplayEmail.Enabled = this.chkIsVisible.Checked;
        }

        /// <summary>
        /// A minimized window gives the preview panel no usable size, so no page is rendered then.
        /// </summary>
        private void PdfAdvancedOption_Resize(object sender, EventArgs e)
        {
            if (this.WindowState != FormWindowState.Minimized)
            {
                this.PreviewPage(this.pdfSigner, this.currentPage);
                this.CenterPictureBox();
            }            
        }

        /// <summary>
        /// Runs when the button is checked and when it is unchecked; SnapToLocation is called
        /// either way.
        /// </summary>
        private void rdoTopRight_CheckedChanged(object sender, EventArgs e)
        {
            this.pbVisibleDigitalSign.SnapToLocation(SIG_LOCATION.TopRight);
        }

        private void rdoTopLeft_CheckedChanged(object sender, EventArgs e)
        {
            this.pbVisibleDigitalSign.SnapToLocation(SIG_LOCATION.TopLeft);
        }

        private void rdoBottomRight_CheckedChanged(object sender, EventArgs e)
        {
            this.pbVisibleDigitalSign.SnapToLocation(SIG_LOCATION.BottomRight);
        }

        private void rdoBottomLeft_CheckedChanged(object sender, EventArgs e)
        {
            this.pbVisibleDigitalSign.SnapToLocation(SIG_LOCATION.BottomLeft);
        }

        /// <summary>
        /// Leaves pdfSigner unchanged apart from edits handlers already made, such as the
        /// encryption flag.
        /// </summary>
        private void btnExit_Click(object sender, EventArgs e)
        {
            this.IsApplyConfig = false;
            this.Close();
        }

        /// <summary>
        /// Any close counts as cancel unless btnApply_Click sets the flag again afterward.
        /// </summary>
        private void PdfAdvancedOption_FormClosing(object sender, FormClosingEventArgs e)
        {
            this.IsApplyConfig = false;
            this.Invalidate(true);
        }

        /// <summary>
        /// The combo items must stay in PDF_SIG_TYPE order, since btnApply_Click and the
        /// constructor cast between the index and the enum. Description only hides the image and
        /// disables its buttons, and the image types show it.
        /// </summary>
        private void cmbSignatureType_SelectedIndexChanged(object sender, EventArgs e)
        {
            string displaySignInfo = this.GetCurrentDisplaySetting();
            this.lbDisplaySignInfo.Text = displaySignInfo;
            switch (this.cmbSignatureType.SelectedIndex)
            {
                case 0:
                    this.pictureBox1.Visible = false;
                    this.lbDisplaySignInfo.Visible = true;
                    this.tableLayoutPanel13.Enabled = false;
                    this.cbxDSLTAdd.Checked = true;
                    break;
                case 1:
                    this.pictureBox1.Visible = true;
                    this.lbDisplaySignInfo.Visible = true;
                    this.tableLayoutPanel13.Enabled = true;
                    this.cbxDSLTAdd.Checked = false;
                    break;
                case 2:
                    this.pictureBox1.Visible = true;
                    this.lbDisplaySignInfo.Visible = false;
                    this.tableLayoutPanel13.Enabled = true;
                    this.cbxDSLTAdd.Checked = false;
                    break;
            }
        }

        /// <summary>
        /// Builds the sample text from the checked options; all four give "Signed
        /// by:\nLocation:\nEmail:\nSigning time:". With the signer option unchecked, the text
        /// starts with a line break.
        /// </summary>
        private string GetCurrentDisplaySetting()
        {
            string resultSetting = "";
            if (this.chkDisplaySignerCompany.Checked)
            {
                resultSetting = "Signed by:" ;
            }
            if (this.chkDisplayUnitLocation.Checked)
            {
                resultSetting += "\n" + "Location:";
            }
            if (this.chkDisplayEmail.Checked)
            {
                resultSetting += "\n" + "Email:";
            }
            if (this.chkDisplaySignTime.Checked)
            {
                resultSetting += "\n" + "Signing time:";
            }
            return resultSetting;
        }

        /// <summary>
        /// The four display handlers all rebuild the sample text from every checkbox, not only the
        /// one that changed.
        /// </summary>
        private void chkDisplay_CheckedChanged(object sender, EventArgs e)
        {
            this.lbDisplaySignInfo.Text = this.GetCurrentDisplaySetting();
        }

        private void chkDisplayUnitLocation_CheckedChanged(object sender, EventArgs e)
        {
            this.lbDisplaySignInfo.Text = this.GetCurrentDisplaySetting();
        }

        private void chkDisplayEmail_CheckedChanged(object sender, EventArgs e)
        {
            this.lbDisplaySignInfo.Text = this.GetCurrentDisplaySetting();
        }

        private void chkDisplaySignTime_CheckedChanged(object sender, EventArgs e)
        {
            this.lbDisplaySignInfo.Text = this.GetCurrentDisplaySetting();
        }

        /// <summary>
        /// At page 1 PreviewPage ignores page 0, and the box is only recentered.
        /// </summary>
        private void btnPreviousSizeUp_Click(object sender, EventArgs e)
        {
            this.PreviewPage(this.pdfSigner, this.currentPage - 1);
            this.CenterPictureBox();
        }

        private void btnNextSizeUp_Click(object sender, EventArgs e)
        {
            this.PreviewPage(this.pdfSigner, this.currentPage + 1);
            this.CenterPictureBox();
        }

        /// <summary>
        /// Gives the scrollable panel focus so mouse-wheel input scrolls the preview.
        /// </summary>
        private void Panel_SignPreview_MouseHover(object sender, EventArgs e)
        {
            this.Panel_SignPreview.Focus();
        }

        private void pbVisibleDigitalSign_MouseHover(object sender, EventArgs e)
        {
            this.Panel_SignPreview.Focus();
        }

        /// <summary>
        /// File dialogs need an STA thread, so the dialog runs on its own thread and Join blocks
        /// until it closes; TopMost is turned off meanwhile so this window can't cover the dialog.
        /// </summary>
        private void btnSelectImage_Click(object sender, EventArgs e)
        {
            FileDialogRunner dialogRunner = new FileDialogRunner();
            dialogRunner.openFileDialog = new OpenFileDialog();
            dialogRunner.openFileDialog.Filter = "Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif";
            dialogRunner.openFileDialog.Title = "Select signature image";
            dialogRunner.fileName = null;
            List<Thread> dialogThreads = new List<Thread>();
            this.TopMost = false;
            Thread dialogThread = new Thread(new ParameterizedThreadStart(dialogRunner.RunDialog));
            dialogThread.SetApartmentState(ApartmentState.STA);
            dialogThread.Start();
            dialogThreads.Add(dialogThread);
            foreach (Thread thread in dialogThreads)
            {
                thread.Join();
            }
            this.TopMost = true;
            dialogRunner.openFileDialog.Dispose();

            string filePath = dialogRunner.fileName;
            if (filePath != null)
            {
                Bitmap resultImage = new Bitmap(filePath);
                
                // Shrinks the image to fit pictureBox1: a 400 x 200 image in a 104 x 102 box gives
                // min(0.26, 0.51) = 0.26 and a 104 x 52 copy.
                float rateScale = GetScaleRatio(this.pictureBox1.Width, this.pictureBox1.Height, resultImage.Width, resultImage.Height);
                Bitmap resultResizeImage = ResizeBitmap(resultImage, (int)(resultImage.Width * rateScale), (int)(resultImage.Height * rateScale));
                this.originalBitmap = resultImage;
                this.pictureBox1.Image = resultResizeImage;
            }
        }

        /// <summary>
        /// With no image, btnApply_Click has nothing to encode for the image types.
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e)
        {
            this.pictureBox1.Image = null;
            this.originalBitmap = null;
        }

        private void chkTsa_CheckedChanged(object sender, EventArgs e)
        {
            this.tableLayoutPanel7.Enabled = this.chkTsa.Checked;
        }

        /// <summary>
        /// Writes to pdfSigner right away, before Apply; checking the box opens PdfEncryptForm
        /// modally with this form as its owner.
        /// </summary>
        private void cbxIsEncryptFile_CheckedChanged(object sender, EventArgs e)
        {
            this.pdfSigner.IsEncyptFile = this.cbxIsEncryptFile.Checked;
            if (this.cbxIsEncryptFile.Checked)
            {
                PdfEncryptForm form = new PdfEncryptForm(this);
                form.StartPosition = FormStartPosition.CenterParent;
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// Setting true when the box was unchecked raises cbxIsEncryptFile_CheckedChanged again and
        /// reopens the password dialog.
        /// </summary>
        public void SetCkEncrypt(bool state)
        {
            this.cbxIsEncryptFile.Checked = state;
            this.Invalidate(true);
        }

        /// <summary>
        /// Also fires when code sets Value, including inside PreviewPage and the constructor.
        /// </summary>
        private void numericUpDown1_ValueChanged(object sender, EventArgs e)
        {
            this.PreviewPage(this.pdfSigner, (int)this.numericUpDown1.Value);
            this.CenterPictureBox();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. Defaults here matter to the logic: the visible and display boxes and
        /// the validation box start checked, the text size starts at 10, the selection starts at
        /// (220, 140, 100, 100), and the form is TopMost.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PdfAdvancedOption));
            this.btnApply = new Button();
            this.tableLayoutPanelMain = new TableLayoutPanel();
            this.tableLayoutPanelContent = new TableLayoutPanel();
            this.groupBoxPreview = new GroupBox();
            this.tableLayoutPanelPreview = new TableLayoutPanel();
            this.Panel_SignPreview = new Panel();
            this.pbVisibleDigitalSign = new ResizableSelectionBox();
            this.tableLayoutPanelNavigation = new TableLayoutPanel();
            this.btnPreviousSizeUp = new Button();
            this.btnNextSizeUp = new Button();
            this.tableLayoutPanelOptions = new TableLayoutPanel();
            this.groupBoxAppearance = new GroupBox();
            this.tableLayoutPanelAppearance = new TableLayoutPanel();
            this.tableLayoutPanel13 = new TableLayoutPanel();
            this.btnSelectImage = new Button();
            this.lblSelectImage = new Label();
            this.btnReset = new Button();
            this.tableLayoutPanelSamplePreview = new TableLayoutPanel();
            this.panelSample = new Panel();
            this.tableLayoutPanelSample = new TableLayoutPanel();
            this.pictureBox1 = new PictureBox();
            this.lbDisplaySignInfo = new Label();
            this.tableLayoutPanelSignatureType = new TableLayoutPanel();
            this.cmbSignatureType = new ComboBox();
            this.lblSignatureType = new Label();
            this.tableLayoutPanelTextSize = new TableLayoutPanel();
            this.txtSignatureSize = new TextBox();
            this.lblSignatureSize = new Label();
            this.tableLayoutPanelValidation = new TableLayoutPanel();
            this.cbxDSLTAdd = new CheckBox();
            this.groupBoxGeneral = new GroupBox();
            this.tableLayoutPanelGeneral = new TableLayoutPanel();
            this.chkIsVisible = new CheckBox();
            this.cbxIsEncryptFile = new CheckBox();
            this.tableLayoutPanelDisplayInfo = new TableLayoutPanel();
            this.chkDisplayUnitLocation = new CheckBox();
            this.chkDisplaySignerCompany = new CheckBox();
            this.chkDisplaySignTime = new CheckBox();
            this.chkDisplayEmail = new CheckBox();
            this.chkTsa = new CheckBox();
            this.tableLayoutPanel7 = new TableLayoutPanel();
            this.txtTsaPassword = new TextBox();
            this.txtTsaUsername = new TextBox();
            this.txtTsaUrl = new TextBox();
            this.lblTsaUsername = new Label();
            this.lblTsaPassword = new Label();
            this.lblTsaUrl = new Label();
            this.groupBoxPosition = new GroupBox();
            this.tableLayoutPanelPosition = new TableLayoutPanel();
            this.tableLayoutPanelCorners = new TableLayoutPanel();
            this.rdoTopLeft = new RadioButton();
            this.rdoTopRight = new RadioButton();
            this.rdoBottomLeft = new RadioButton();
            this.rdoBottomRight = new RadioButton();
            this.tableLayoutPanelPage = new TableLayoutPanel();
            this.numericUpDown1 = new NumericUpDown();
            this.lblPage = new Label();
            this.tableLayoutPanelButtons = new TableLayoutPanel();
            this.btnExit = new Button();
            this.tableLayoutPanelMain.SuspendLayout();
            this.tableLayoutPanelContent.SuspendLayout();
            this.groupBoxPreview.SuspendLayout();
            this.tableLayoutPanelPreview.SuspendLayout();
            this.Panel_SignPreview.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pbVisibleDigitalSign)).BeginInit();
            this.tableLayoutPanelNavigation.SuspendLayout();
            this.tableLayoutPanelOptions.SuspendLayout();
            this.groupBoxAppearance.SuspendLayout();
            this.tableLayoutPanelAppearance.SuspendLayout();
            this.tableLayoutPanel13.SuspendLayout();
            this.tableLayoutPanelSamplePreview.SuspendLayout();
            this.panelSample.SuspendLayout();
            this.tableLayoutPanelSample.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.tableLayoutPanelSignatureType.SuspendLayout();
            this.tableLayoutPanelTextSize.SuspendLayout();
            this.tableLayoutPanelValidation.SuspendLayout();
            this.groupBoxGeneral.SuspendLayout();
            this.tableLayoutPanelGeneral.SuspendLayout();
            this.tableLayoutPanelDisplayInfo.SuspendLayout();
            this.tableLayoutPanel7.SuspendLayout();
            this.groupBoxPosition.SuspendLayout();
            this.tableLayoutPanelPosition.SuspendLayout();
            this.tableLayoutPanelCorners.SuspendLayout();
            this.tableLayoutPanelPage.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).BeginInit();
            this.tableLayoutPanelButtons.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnApply
            // 
            this.btnApply.Image = global::PrivoRio.Properties.Resources.GetApplyIcon();
            this.btnApply.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnApply.Location = new Point(796, 3);
            this.btnApply.Name = "btnApply";
            this.btnApply.Size = new Size(77, 26);
            this.btnApply.TabIndex = 0;
            this.btnApply.Text = "Apply";
            this.btnApply.TextAlign = ContentAlignment.MiddleRight;
            this.btnApply.UseVisualStyleBackColor = true;
            this.btnApply.Click += new EventHandler(this.btnApply_Click);
            // 
            // tableLayoutPanelMain
            // 
            this.tableLayoutPanelMain.BackColor = SystemColors.Control;
            this.tableLayoutPanelMain.ColumnCount = 1;
            this.tableLayoutPanelMain.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelMain.Controls.Add(this.tableLayoutPanelContent, 0, 1);
            this.tableLayoutPanelMain.Controls.Add(this.tableLayoutPanelButtons, 0, 2);
            this.tableLayoutPanelMain.Dock = DockStyle.Fill;
            this.tableLayoutPanelMain.Location = new Point(0, 0);
            this.tableLayoutPanelMain.Name = "tableLayoutPanelMain";
            this.tableLayoutPanelMain.RowCount = 3;
            this.tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 5F));
            this.tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelMain.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            this.tableLayoutPanelMain.Size = new Size(1039, 869);
            this.tableLayoutPanelMain.TabIndex = 55;
            // 
            // tableLayoutPanelContent
            // 
            this.tableLayoutPanelContent.ColumnCount = 2;
            this.tableLayoutPanelContent.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300F));
            this.tableLayoutPanelContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelContent.Controls.Add(this.groupBoxPreview, 1, 0);
            this.tableLayoutPanelContent.Controls.Add(this.tableLayoutPanelOptions, 0, 0);
            this.tableLayoutPanelContent.Dock = DockStyle.Fill;
            this.tableLayoutPanelContent.Location = new Point(3, 8);
            this.tableLayoutPanelContent.Name = "tableLayoutPanelContent";
            this.tableLayoutPanelContent.RowCount = 1;
            this.tableLayoutPanelContent.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelContent.Size = new Size(1033, 818);
            this.tableLayoutPanelContent.TabIndex = 0;
            // 
            // groupBoxPreview
            // 
            this.groupBoxPreview.Controls.Add(this.tableLayoutPanelPreview);
            this.groupBoxPreview.Dock = DockStyle.Fill;
            this.groupBoxPreview.Location = new Point(303, 3);
            this.groupBoxPreview.Name = "groupBoxPreview";
            this.groupBoxPreview.Size = new Size(727, 812);
            this.groupBoxPreview.TabIndex = 1;
            this.groupBoxPreview.TabStop = false;
            // 
            // tableLayoutPanelPreview
            // 
            this.tableLayoutPanelPreview.ColumnCount = 1;
            this.tableLayoutPanelPreview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelPreview.Controls.Add(this.Panel_SignPreview, 0, 0);
            this.tableLayoutPanelPreview.Controls.Add(this.tableLayoutPanelNavigation, 0, 1);
            this.tableLayoutPanelPreview.Dock = DockStyle.Fill;
            this.tableLayoutPanelPreview.Location = new Point(3, 16);
            this.tableLayoutPanelPreview.Name = "tableLayoutPanelPreview";
            this.tableLayoutPanelPreview.RowCount = 2;
            this.tableLayoutPanelPreview.RowStyles.Add(new RowStyle(SizeType.Percent, 95F));
            this.tableLayoutPanelPreview.RowStyles.Add(new RowStyle(SizeType.Percent, 5F));
            this.tableLayoutPanelPreview.Size = new Size(721, 793);
            this.tableLayoutPanelPreview.TabIndex = 49;
            // 
            // Panel_SignPreview
            // 
            this.Panel_SignPreview.AutoScroll = true;
            this.Panel_SignPreview.BackColor = SystemColors.GradientActiveCaption;
            this.Panel_SignPreview.BorderStyle = BorderStyle.FixedSingle;
            this.Panel_SignPreview.Controls.Add(this.pbVisibleDigitalSign);
            this.Panel_SignPreview.Dock = DockStyle.Fill;
            this.Panel_SignPreview.Location = new Point(3, 3);
            this.Panel_SignPreview.Name = "Panel_SignPreview";
            this.Panel_SignPreview.Size = new Size(715, 747);
            this.Panel_SignPreview.TabIndex = 48;
            this.Panel_SignPreview.MouseHover += new EventHandler(this.Panel_SignPreview_MouseHover);
            // 
            // pbVisibleDigitalSign
            // 
            this.pbVisibleDigitalSign.SelectionBounds = new Rectangle(220, 140, 100, 100);
            this.pbVisibleDigitalSign.ClientBounds = new Rectangle(0, 0, 0, 0);
            this.pbVisibleDigitalSign.Location = new Point(125, 41);
            this.pbVisibleDigitalSign.Name = "pbVisibleDigitalSign";
            this.pbVisibleDigitalSign.Size = new Size(504, 592);
            this.pbVisibleDigitalSign.TabIndex = 0;
            this.pbVisibleDigitalSign.TabStop = false;
            this.pbVisibleDigitalSign.MouseHover += new EventHandler(this.pbVisibleDigitalSign_MouseHover);
            // 
            // tableLayoutPanelNavigation
            // 
            this.tableLayoutPanelNavigation.ColumnCount = 3;
            this.tableLayoutPanelNavigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47.35062F));
            this.tableLayoutPanelNavigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 5.29876F));
            this.tableLayoutPanelNavigation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 47.35062F));
            this.tableLayoutPanelNavigation.Controls.Add(this.btnPreviousSizeUp, 0, 0);
            this.tableLayoutPanelNavigation.Controls.Add(this.btnNextSizeUp, 2, 0);
            this.tableLayoutPanelNavigation.Dock = DockStyle.Fill;
            this.tableLayoutPanelNavigation.Location = new Point(3, 756);
            this.tableLayoutPanelNavigation.Name = "tableLayoutPanelNavigation";
            this.tableLayoutPanelNavigation.RowCount = 1;
            this.tableLayoutPanelNavigation.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelNavigation.Size = new Size(715, 34);
            this.tableLayoutPanelNavigation.TabIndex = 49;
            // 
            // btnPreviousSizeUp
            // 
            this.btnPreviousSizeUp.Dock = DockStyle.Right;
            this.btnPreviousSizeUp.Image = global::PrivoRio.Properties.Resources.GetPreviousPageIcon();
            this.btnPreviousSizeUp.Location = new Point(289, 3);
            this.btnPreviousSizeUp.Name = "btnPreviousSizeUp";
            this.btnPreviousSizeUp.Size = new Size(46, 28);
            this.btnPreviousSizeUp.TabIndex = 0;
            this.btnPreviousSizeUp.UseVisualStyleBackColor = true;
            this.btnPreviousSizeUp.Click += new EventHandler(this.btnPreviousSizeUp_Click);
            // 
            // btnNextSizeUp
            // 
            this.btnNextSizeUp.Dock = DockStyle.Left;
            this.btnNextSizeUp.Image = global::PrivoRio.Properties.Resources.GetNextPageIcon();
            this.btnNextSizeUp.Location = new Point(378, 3);
            this.btnNextSizeUp.Name = "btnNextSizeUp";
            this.btnNextSizeUp.Size = new Size(46, 28);
            this.btnNextSizeUp.TabIndex = 1;
            this.btnNextSizeUp.UseVisualStyleBackColor = true;
            this.btnNextSizeUp.Click += new EventHandler(this.btnNextSizeUp_Click);
            // 
            // tableLayoutPanelOptions
            // 
            this.tableLayoutPanelOptions.ColumnCount = 1;
            this.tableLayoutPanelOptions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelOptions.Controls.Add(this.groupBoxAppearance, 0, 2);
            this.tableLayoutPanelOptions.Controls.Add(this.groupBoxGeneral, 0, 0);
            this.tableLayoutPanelOptions.Controls.Add(this.groupBoxPosition, 0, 1);
            this.tableLayoutPanelOptions.Dock = DockStyle.Fill;
            this.tableLayoutPanelOptions.Location = new Point(3, 3);
            this.tableLayoutPanelOptions.Name = "tableLayoutPanelOptions";
            this.tableLayoutPanelOptions.RowCount = 4;
            this.tableLayoutPanelOptions.RowStyles.Add(new RowStyle(SizeType.Percent, 32.61699F));
            this.tableLayoutPanelOptions.RowStyles.Add(new RowStyle(SizeType.Percent, 22.31213F));
            this.tableLayoutPanelOptions.RowStyles.Add(new RowStyle(SizeType.Percent, 35.21453F));
            this.tableLayoutPanelOptions.RowStyles.Add(new RowStyle(SizeType.Percent, 9.856344F));
            this.tableLayoutPanelOptions.Size = new Size(294, 812);
            this.tableLayoutPanelOptions.TabIndex = 2;
            // 
            // groupBoxAppearance
            // 
            this.groupBoxAppearance.Controls.Add(this.tableLayoutPanelAppearance);
            this.groupBoxAppearance.Dock = DockStyle.Fill;
            this.groupBoxAppearance.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxAppearance.Location = new Point(0, 445);
            this.groupBoxAppearance.Margin = new Padding(0);
            this.groupBoxAppearance.Name = "groupBoxAppearance";
            this.groupBoxAppearance.Size = new Size(294, 285);
            this.groupBoxAppearance.TabIndex = 4;
            this.groupBoxAppearance.TabStop = false;
            this.groupBoxAppearance.Text = "Appearance";
            // 
            // tableLayoutPanelAppearance
            // 
            this.tableLayoutPanelAppearance.ColumnCount = 1;
            this.tableLayoutPanelAppearance.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelAppearance.Controls.Add(this.tableLayoutPanel13, 0, 3);
            this.tableLayoutPanelAppearance.Controls.Add(this.tableLayoutPanelSamplePreview, 0, 2);
            this.tableLayoutPanelAppearance.Controls.Add(this.tableLayoutPanelSignatureType, 0, 1);
            this.tableLayoutPanelAppearance.Controls.Add(this.tableLayoutPanelTextSize, 0, 4);
            this.tableLayoutPanelAppearance.Controls.Add(this.tableLayoutPanelValidation, 0, 5);
            this.tableLayoutPanelAppearance.Dock = DockStyle.Fill;
            this.tableLayoutPanelAppearance.Location = new Point(3, 16);
            this.tableLayoutPanelAppearance.Name = "tableLayoutPanelAppearance";
            this.tableLayoutPanelAppearance.RowCount = 6;
            this.tableLayoutPanelAppearance.RowStyles.Add(new RowStyle(SizeType.Absolute, 5F));
            this.tableLayoutPanelAppearance.RowStyles.Add(new RowStyle(SizeType.Percent, 26.1194F));
            this.tableLayoutPanelAppearance.RowStyles.Add(new RowStyle(SizeType.Percent, 73.8806F));
            this.tableLayoutPanelAppearance.RowStyles.Add(new RowStyle(SizeType.Absolute, 37F));
            this.tableLayoutPanelAppearance.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            this.tableLayoutPanelAppearance.RowStyles.Add(new RowStyle(SizeType.Absolute, 31F));
            this.tableLayoutPanelAppearance.Size = new Size(288, 266);
            this.tableLayoutPanelAppearance.TabIndex = 0;
            // 
            // tableLayoutPanel13
            // 
            this.tableLayoutPanel13.ColumnCount = 5;
            this.tableLayoutPanel13.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel13.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel13.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 50F));
            this.tableLayoutPanel13.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanel13.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
            this.tableLayoutPanel13.Controls.Add(this.btnSelectImage, 2, 0);
            this.tableLayoutPanel13.Controls.Add(this.lblSelectImage, 0, 0);
            this.tableLayoutPanel13.Controls.Add(this.btnReset, 4, 0);
            this.tableLayoutPanel13.Dock = DockStyle.Fill;
            this.tableLayoutPanel13.Location = new Point(3, 169);
            this.tableLayoutPanel13.Name = "tableLayoutPanel13";
            this.tableLayoutPanel13.RowCount = 1;
            this.tableLayoutPanel13.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel13.Size = new Size(282, 31);
            this.tableLayoutPanel13.TabIndex = 34;
            // 
            // btnSelectImage
            // 
            this.btnSelectImage.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnSelectImage.Image = global::PrivoRio.Properties.Resources.GetSelectImageIcon();
            this.btnSelectImage.Location = new Point(145, 6);
            this.btnSelectImage.Name = "btnSelectImage";
            this.btnSelectImage.Size = new Size(44, 22);
            this.btnSelectImage.TabIndex = 2;
            this.btnSelectImage.UseVisualStyleBackColor = true;
            this.btnSelectImage.Click += new EventHandler(this.btnSelectImage_Click);
            // 
            // lblSelectImage
            // 
            this.lblSelectImage.AutoSize = true;
            this.lblSelectImage.Dock = DockStyle.Fill;
            this.lblSelectImage.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblSelectImage.Location = new Point(3, 0);
            this.lblSelectImage.Name = "lblSelectImage";
            this.lblSelectImage.Size = new Size(116, 31);
            this.lblSelectImage.TabIndex = 0;
            this.lblSelectImage.Text = "Image:";
            this.lblSelectImage.TextAlign = ContentAlignment.MiddleRight;
            // 
            // btnReset
            // 
            this.btnReset.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnReset.Image = global::PrivoRio.Properties.Resources.GetResetIcon();
            this.btnReset.Location = new Point(215, 6);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new Size(46, 22);
            this.btnReset.TabIndex = 48;
            this.btnReset.UseVisualStyleBackColor = true;
            this.btnReset.Click += new EventHandler(this.btnReset_Click);
            // 
            // tableLayoutPanelSamplePreview
            // 
            this.tableLayoutPanelSamplePreview.ColumnCount = 2;
            this.tableLayoutPanelSamplePreview.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelSamplePreview.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelSamplePreview.Controls.Add(this.panelSample, 1, 0);
            this.tableLayoutPanelSamplePreview.Dock = DockStyle.Fill;
            this.tableLayoutPanelSamplePreview.Location = new Point(3, 50);
            this.tableLayoutPanelSamplePreview.Name = "tableLayoutPanelSamplePreview";
            this.tableLayoutPanelSamplePreview.RowCount = 1;
            this.tableLayoutPanelSamplePreview.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelSamplePreview.Size = new Size(282, 113);
            this.tableLayoutPanelSamplePreview.TabIndex = 35;
            // 
            // panelSample
            // 
            this.panelSample.BorderStyle = BorderStyle.FixedSingle;
            this.panelSample.Controls.Add(this.tableLayoutPanelSample);
            this.panelSample.Dock = DockStyle.Fill;
            this.panelSample.Location = new Point(23, 3);
            this.panelSample.Margin = new Padding(3, 3, 3, 0);
            this.panelSample.Name = "panelSample";
            this.panelSample.Size = new Size(256, 110);
            this.panelSample.TabIndex = 49;
            // 
            // tableLayoutPanelSample
            // 
            this.tableLayoutPanelSample.ColumnCount = 2;
            this.tableLayoutPanelSample.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 43.30709F));
            this.tableLayoutPanelSample.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56.69291F));
            this.tableLayoutPanelSample.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelSample.Controls.Add(this.pictureBox1, 0, 0);
            this.tableLayoutPanelSample.Controls.Add(this.lbDisplaySignInfo, 1, 0);
            this.tableLayoutPanelSample.Dock = DockStyle.Fill;
            this.tableLayoutPanelSample.Location = new Point(0, 0);
            this.tableLayoutPanelSample.Name = "tableLayoutPanelSample";
            this.tableLayoutPanelSample.RowCount = 1;
            this.tableLayoutPanelSample.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelSample.Size = new Size(254, 108);
            this.tableLayoutPanelSample.TabIndex = 9;
            // 
            // pictureBox1
            // 
            this.pictureBox1.BackColor = Color.FromArgb(((int)(((byte)(224)))), ((int)(((byte)(224)))), ((int)(((byte)(224)))));
            this.pictureBox1.Dock = DockStyle.Fill;
            this.pictureBox1.ErrorImage = ((Image)(resources.GetObject("pictureBox1.ErrorImage")));
            this.pictureBox1.Image = ((Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.InitialImage = null;
            this.pictureBox1.Location = new Point(3, 3);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(104, 102);
            this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 7;
            this.pictureBox1.TabStop = false;
            // 
            // lbDisplaySignInfo
            // 
            this.lbDisplaySignInfo.AutoSize = true;
            this.lbDisplaySignInfo.Dock = DockStyle.Fill;
            this.lbDisplaySignInfo.Font = new Font(FontFamily.GenericSansSerif, 10F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lbDisplaySignInfo.Location = new Point(113, 0);
            this.lbDisplaySignInfo.Name = "lbDisplaySignInfo";
            this.lbDisplaySignInfo.Size = new Size(138, 108);
            this.lbDisplaySignInfo.TabIndex = 8;
            this.lbDisplaySignInfo.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // tableLayoutPanelSignatureType
            // 
            this.tableLayoutPanelSignatureType.ColumnCount = 3;
            this.tableLayoutPanelSignatureType.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 80F));
            this.tableLayoutPanelSignatureType.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 9F));
            this.tableLayoutPanelSignatureType.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelSignatureType.Controls.Add(this.cmbSignatureType, 2, 0);
            this.tableLayoutPanelSignatureType.Controls.Add(this.lblSignatureType, 0, 0);
            this.tableLayoutPanelSignatureType.Dock = DockStyle.Fill;
            this.tableLayoutPanelSignatureType.Location = new Point(3, 8);
            this.tableLayoutPanelSignatureType.Name = "tableLayoutPanelSignatureType";
            this.tableLayoutPanelSignatureType.RowCount = 1;
            this.tableLayoutPanelSignatureType.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelSignatureType.Size = new Size(282, 36);
            this.tableLayoutPanelSignatureType.TabIndex = 33;
            // 
            // cmbSignatureType
            // 
            this.cmbSignatureType.Dock = DockStyle.Fill;
            this.cmbSignatureType.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cmbSignatureType.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cmbSignatureType.FormattingEnabled = true;
            this.cmbSignatureType.Items.AddRange(new object[] {
            "Description only",
            "Image and description",
            "Image only"});
            this.cmbSignatureType.Location = new Point(92, 3);
            this.cmbSignatureType.Name = "cmbSignatureType";
            this.cmbSignatureType.Size = new Size(187, 21);
            this.cmbSignatureType.TabIndex = 55;
            this.cmbSignatureType.SelectedIndexChanged += new EventHandler(this.cmbSignatureType_SelectedIndexChanged);
            // 
            // lblSignatureType
            // 
            this.lblSignatureType.AutoSize = true;
            this.lblSignatureType.Dock = DockStyle.Fill;
            this.lblSignatureType.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblSignatureType.Location = new Point(3, 0);
            this.lblSignatureType.Name = "lblSignatureType";
            this.lblSignatureType.Size = new Size(74, 36);
            this.lblSignatureType.TabIndex = 56;
            this.lblSignatureType.Text = "Type:";
            this.lblSignatureType.TextAlign = ContentAlignment.MiddleRight;
            // 
            // tableLayoutPanelTextSize
            // 
            this.tableLayoutPanelTextSize.ColumnCount = 2;
            this.tableLayoutPanelTextSize.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.19858F));
            this.tableLayoutPanelTextSize.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57.80142F));
            this.tableLayoutPanelTextSize.Controls.Add(this.txtSignatureSize, 0, 0);
            this.tableLayoutPanelTextSize.Controls.Add(this.lblSignatureSize, 0, 0);
            this.tableLayoutPanelTextSize.Location = new Point(3, 206);
            this.tableLayoutPanelTextSize.Name = "tableLayoutPanelTextSize";
            this.tableLayoutPanelTextSize.RowCount = 1;
            this.tableLayoutPanelTextSize.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelTextSize.RowStyles.Add(new RowStyle(SizeType.Absolute, 25F));
            this.tableLayoutPanelTextSize.Size = new Size(282, 25);
            this.tableLayoutPanelTextSize.TabIndex = 36;
            // 
            // txtSignatureSize
            // 
            this.txtSignatureSize.Dock = DockStyle.Fill;
            this.txtSignatureSize.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtSignatureSize.Location = new Point(122, 3);
            this.txtSignatureSize.Name = "txtSignatureSize";
            this.txtSignatureSize.Size = new Size(157, 20);
            this.txtSignatureSize.TabIndex = 58;
            this.txtSignatureSize.Text = "10";
            // 
            // lblSignatureSize
            // 
            this.lblSignatureSize.AutoSize = true;
            this.lblSignatureSize.Dock = DockStyle.Fill;
            this.lblSignatureSize.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblSignatureSize.Location = new Point(3, 0);
            this.lblSignatureSize.Name = "lblSignatureSize";
            this.lblSignatureSize.Size = new Size(113, 25);
            this.lblSignatureSize.TabIndex = 57;
            this.lblSignatureSize.Text = "Text size:";
            this.lblSignatureSize.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // tableLayoutPanelValidation
            // 
            this.tableLayoutPanelValidation.ColumnCount = 2;
            this.tableLayoutPanelValidation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42.9078F));
            this.tableLayoutPanelValidation.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 57.0922F));
            this.tableLayoutPanelValidation.Controls.Add(this.cbxDSLTAdd, 1, 0);
            this.tableLayoutPanelValidation.Location = new Point(3, 237);
            this.tableLayoutPanelValidation.Name = "tableLayoutPanelValidation";
            this.tableLayoutPanelValidation.RowCount = 1;
            this.tableLayoutPanelValidation.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelValidation.RowStyles.Add(new RowStyle(SizeType.Absolute, 26F));
            this.tableLayoutPanelValidation.Size = new Size(282, 26);
            this.tableLayoutPanelValidation.TabIndex = 37;
            // 
            // cbxDSLTAdd
            // 
            this.cbxDSLTAdd.AutoSize = true;
            this.cbxDSLTAdd.Checked = true;
            this.cbxDSLTAdd.CheckState = CheckState.Checked;
            this.cbxDSLTAdd.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cbxDSLTAdd.Location = new Point(123, 3);
            this.cbxDSLTAdd.Name = "cbxDSLTAdd";
            this.cbxDSLTAdd.Size = new Size(108, 17);
            this.cbxDSLTAdd.TabIndex = 8;
            this.cbxDSLTAdd.Text = "Add validation data";
            this.cbxDSLTAdd.UseVisualStyleBackColor = true;
            // 
            // groupBoxGeneral
            // 
            this.groupBoxGeneral.Controls.Add(this.tableLayoutPanelGeneral);
            this.groupBoxGeneral.Dock = DockStyle.Fill;
            this.groupBoxGeneral.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxGeneral.Location = new Point(0, 0);
            this.groupBoxGeneral.Margin = new Padding(0);
            this.groupBoxGeneral.Name = "groupBoxGeneral";
            this.groupBoxGeneral.Size = new Size(294, 264);
            this.groupBoxGeneral.TabIndex = 2;
            this.groupBoxGeneral.TabStop = false;
            this.groupBoxGeneral.Text = "General";
            // 
            // tableLayoutPanelGeneral
            // 
            this.tableLayoutPanelGeneral.ColumnCount = 2;
            this.tableLayoutPanelGeneral.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelGeneral.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelGeneral.Controls.Add(this.chkIsVisible, 1, 1);
            this.tableLayoutPanelGeneral.Controls.Add(this.cbxIsEncryptFile, 1, 0);
            this.tableLayoutPanelGeneral.Controls.Add(this.tableLayoutPanelDisplayInfo, 1, 2);
            this.tableLayoutPanelGeneral.Controls.Add(this.chkTsa, 1, 3);
            this.tableLayoutPanelGeneral.Controls.Add(this.tableLayoutPanel7, 1, 4);
            this.tableLayoutPanelGeneral.Dock = DockStyle.Fill;
            this.tableLayoutPanelGeneral.Location = new Point(3, 16);
            this.tableLayoutPanelGeneral.Margin = new Padding(0);
            this.tableLayoutPanelGeneral.Name = "tableLayoutPanelGeneral";
            this.tableLayoutPanelGeneral.RowCount = 5;
            this.tableLayoutPanelGeneral.RowStyles.Add(new RowStyle(SizeType.Percent, 13.20755F));
            this.tableLayoutPanelGeneral.RowStyles.Add(new RowStyle(SizeType.Percent, 13.58491F));
            this.tableLayoutPanelGeneral.RowStyles.Add(new RowStyle(SizeType.Percent, 29.01786F));
            this.tableLayoutPanelGeneral.RowStyles.Add(new RowStyle(SizeType.Percent, 12.5F));
            this.tableLayoutPanelGeneral.RowStyles.Add(new RowStyle(SizeType.Percent, 32.58929F));
            this.tableLayoutPanelGeneral.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelGeneral.Size = new Size(288, 245);
            this.tableLayoutPanelGeneral.TabIndex = 5;
            // 
            // chkIsVisible
            // 
            this.chkIsVisible.AutoSize = true;
            this.chkIsVisible.Checked = true;
            this.chkIsVisible.CheckState = CheckState.Checked;
            this.chkIsVisible.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.chkIsVisible.Location = new Point(23, 35);
            this.chkIsVisible.Name = "chkIsVisible";
            this.chkIsVisible.Size = new Size(97, 17);
            this.chkIsVisible.TabIndex = 4;
            this.chkIsVisible.Text = "Visible signature";
            this.chkIsVisible.UseVisualStyleBackColor = true;
            this.chkIsVisible.CheckedChanged += new EventHandler(this.chkIsVisible_CheckedChanged);
            // 
            // cbxIsEncryptFile
            // 
            this.cbxIsEncryptFile.AutoSize = true;
            this.cbxIsEncryptFile.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.cbxIsEncryptFile.Location = new Point(23, 3);
            this.cbxIsEncryptFile.Name = "cbxIsEncryptFile";
            this.cbxIsEncryptFile.Size = new Size(78, 17);
            this.cbxIsEncryptFile.TabIndex = 5;
            this.cbxIsEncryptFile.Text = "Encrypt file";
            this.cbxIsEncryptFile.UseVisualStyleBackColor = true;
            this.cbxIsEncryptFile.CheckedChanged += new EventHandler(this.cbxIsEncryptFile_CheckedChanged);
            // 
            // tableLayoutPanelDisplayInfo
            // 
            this.tableLayoutPanelDisplayInfo.ColumnCount = 3;
            this.tableLayoutPanelDisplayInfo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 11F));
            this.tableLayoutPanelDisplayInfo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelDisplayInfo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164F));
            this.tableLayoutPanelDisplayInfo.Controls.Add(this.chkDisplayUnitLocation, 1, 1);
            this.tableLayoutPanelDisplayInfo.Controls.Add(this.chkDisplaySignerCompany, 1, 0);
            this.tableLayoutPanelDisplayInfo.Controls.Add(this.chkDisplaySignTime, 2, 0);
            this.tableLayoutPanelDisplayInfo.Controls.Add(this.chkDisplayEmail, 2, 1);
            this.tableLayoutPanelDisplayInfo.Dock = DockStyle.Fill;
            this.tableLayoutPanelDisplayInfo.Location = new Point(23, 67);
            this.tableLayoutPanelDisplayInfo.Name = "tableLayoutPanelDisplayInfo";
            this.tableLayoutPanelDisplayInfo.RowCount = 2;
            this.tableLayoutPanelDisplayInfo.RowStyles.Add(new RowStyle(SizeType.Percent, 50.98039F));
            this.tableLayoutPanelDisplayInfo.RowStyles.Add(new RowStyle(SizeType.Percent, 49.01961F));
            this.tableLayoutPanelDisplayInfo.RowStyles.Add(new RowStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelDisplayInfo.Size = new Size(262, 64);
            this.tableLayoutPanelDisplayInfo.TabIndex = 6;
            // 
            // chkDisplayUnitLocation
            // 
            this.chkDisplayUnitLocation.AutoSize = true;
            this.chkDisplayUnitLocation.Checked = true;
            this.chkDisplayUnitLocation.CheckState = CheckState.Checked;
            this.chkDisplayUnitLocation.Location = new Point(14, 35);
            this.chkDisplayUnitLocation.Name = "chkDisplayUnitLocation";
            this.chkDisplayUnitLocation.Size = new Size(73, 17);
            this.chkDisplayUnitLocation.TabIndex = 10;
            this.chkDisplayUnitLocation.Text = "Location";
            this.chkDisplayUnitLocation.UseVisualStyleBackColor = true;
            this.chkDisplayUnitLocation.CheckedChanged += new EventHandler(this.chkDisplayUnitLocation_CheckedChanged);
            // 
            // chkDisplaySignerCompany
            // 
            this.chkDisplaySignerCompany.AutoSize = true;
            this.chkDisplaySignerCompany.Checked = true;
            this.chkDisplaySignerCompany.CheckState = CheckState.Checked;
            this.chkDisplaySignerCompany.Location = new Point(14, 3);
            this.chkDisplaySignerCompany.Name = "chkDisplaySignerCompany";
            this.chkDisplaySignerCompany.Size = new Size(76, 17);
            this.chkDisplaySignerCompany.TabIndex = 9;
            this.chkDisplaySignerCompany.Text = "Signer";
            this.chkDisplaySignerCompany.UseVisualStyleBackColor = true;
            this.chkDisplaySignerCompany.CheckedChanged += new EventHandler(this.chkDisplay_CheckedChanged);
            // 
            // chkDisplaySignTime
            // 
            this.chkDisplaySignTime.AutoSize = true;
            this.chkDisplaySignTime.Checked = true;
            this.chkDisplaySignTime.CheckState = CheckState.Checked;
            this.chkDisplaySignTime.Location = new Point(101, 3);
            this.chkDisplaySignTime.Name = "chkDisplaySignTime";
            this.chkDisplaySignTime.Size = new Size(96, 17);
            this.chkDisplaySignTime.TabIndex = 12;
            this.chkDisplaySignTime.Text = "Signing time";
            this.chkDisplaySignTime.UseVisualStyleBackColor = true;
            this.chkDisplaySignTime.CheckedChanged += new EventHandler(this.chkDisplaySignTime_CheckedChanged);
            // 
            // chkDisplayEmail
            // 
            this.chkDisplayEmail.AutoSize = true;
            this.chkDisplayEmail.Checked = true;
            this.chkDisplayEmail.CheckState = CheckState.Checked;
            this.chkDisplayEmail.Location = new Point(101, 35);
            this.chkDisplayEmail.Name = "chkDisplayEmail";
            this.chkDisplayEmail.Size = new Size(56, 17);
            this.chkDisplayEmail.TabIndex = 11;
            this.chkDisplayEmail.Text = "Email";
            this.chkDisplayEmail.UseVisualStyleBackColor = true;
            this.chkDisplayEmail.CheckedChanged += new EventHandler(this.chkDisplayEmail_CheckedChanged);
            // 
            // chkTsa
            // 
            this.chkTsa.AutoSize = true;
            this.chkTsa.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.chkTsa.Location = new Point(23, 137);
            this.chkTsa.Name = "chkTsa";
            this.chkTsa.Size = new Size(116, 17);
            this.chkTsa.TabIndex = 7;
            this.chkTsa.Text = "Use timestamp (TSA)";
            this.chkTsa.UseVisualStyleBackColor = true;
            this.chkTsa.CheckedChanged += new EventHandler(this.chkTsa_CheckedChanged);
            // 
            // tableLayoutPanel7
            // 
            this.tableLayoutPanel7.ColumnCount = 2;
            this.tableLayoutPanel7.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
            this.tableLayoutPanel7.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanel7.Controls.Add(this.txtTsaPassword, 1, 2);
            this.tableLayoutPanel7.Controls.Add(this.txtTsaUsername, 1, 1);
            this.tableLayoutPanel7.Controls.Add(this.txtTsaUrl, 1, 0);
            this.tableLayoutPanel7.Controls.Add(this.lblTsaUsername, 0, 1);
            this.tableLayoutPanel7.Controls.Add(this.lblTsaPassword, 0, 2);
            this.tableLayoutPanel7.Controls.Add(this.lblTsaUrl, 0, 0);
            this.tableLayoutPanel7.Dock = DockStyle.Fill;
            this.tableLayoutPanel7.Location = new Point(23, 167);
            this.tableLayoutPanel7.Name = "tableLayoutPanel7";
            this.tableLayoutPanel7.RowCount = 3;
            this.tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Percent, 33F));
            this.tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Percent, 33F));
            this.tableLayoutPanel7.RowStyles.Add(new RowStyle(SizeType.Percent, 34F));
            this.tableLayoutPanel7.Size = new Size(262, 75);
            this.tableLayoutPanel7.TabIndex = 8;
            // 
            // txtTsaPassword
            // 
            this.txtTsaPassword.Dock = DockStyle.Fill;
            this.txtTsaPassword.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtTsaPassword.Location = new Point(71, 51);
            this.txtTsaPassword.Name = "txtTsaPassword";
            this.txtTsaPassword.Size = new Size(188, 20);
            this.txtTsaPassword.TabIndex = 8;
            // 
            // txtTsaUsername
            // 
            this.txtTsaUsername.Dock = DockStyle.Fill;
            this.txtTsaUsername.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtTsaUsername.Location = new Point(71, 27);
            this.txtTsaUsername.Name = "txtTsaUsername";
            this.txtTsaUsername.Size = new Size(188, 20);
            this.txtTsaUsername.TabIndex = 7;
            // 
            // txtTsaUrl
            // 
            this.txtTsaUrl.Dock = DockStyle.Fill;
            this.txtTsaUrl.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.txtTsaUrl.Location = new Point(71, 3);
            this.txtTsaUrl.Name = "txtTsaUrl";
            this.txtTsaUrl.Size = new Size(188, 20);
            this.txtTsaUrl.TabIndex = 6;
            // 
            // lblTsaUsername
            // 
            this.lblTsaUsername.AutoSize = true;
            this.lblTsaUsername.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblTsaUsername.Location = new Point(3, 24);
            this.lblTsaUsername.Name = "lblTsaUsername";
            this.lblTsaUsername.Size = new Size(56, 13);
            this.lblTsaUsername.TabIndex = 1;
            this.lblTsaUsername.Text = "Username:";
            // 
            // lblTsaPassword
            // 
            this.lblTsaPassword.AutoSize = true;
            this.lblTsaPassword.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblTsaPassword.Location = new Point(3, 48);
            this.lblTsaPassword.Name = "lblTsaPassword";
            this.lblTsaPassword.Size = new Size(52, 13);
            this.lblTsaPassword.TabIndex = 2;
            this.lblTsaPassword.Text = "Password:";
            // 
            // lblTsaUrl
            // 
            this.lblTsaUrl.AutoSize = true;
            this.lblTsaUrl.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblTsaUrl.Location = new Point(3, 0);
            this.lblTsaUrl.Name = "lblTsaUrl";
            this.lblTsaUrl.Size = new Size(44, 13);
            this.lblTsaUrl.TabIndex = 0;
            this.lblTsaUrl.Text = "URL:";
            // 
            // groupBoxPosition
            // 
            this.groupBoxPosition.Controls.Add(this.tableLayoutPanelPosition);
            this.groupBoxPosition.Dock = DockStyle.Fill;
            this.groupBoxPosition.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.groupBoxPosition.Location = new Point(0, 264);
            this.groupBoxPosition.Margin = new Padding(0);
            this.groupBoxPosition.Name = "groupBoxPosition";
            this.groupBoxPosition.Size = new Size(294, 181);
            this.groupBoxPosition.TabIndex = 3;
            this.groupBoxPosition.TabStop = false;
            this.groupBoxPosition.Text = "Position";
            // 
            // tableLayoutPanelPosition
            // 
            this.tableLayoutPanelPosition.ColumnCount = 1;
            this.tableLayoutPanelPosition.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelPosition.Controls.Add(this.tableLayoutPanelCorners, 0, 2);
            this.tableLayoutPanelPosition.Controls.Add(this.tableLayoutPanelPage, 0, 1);
            this.tableLayoutPanelPosition.Dock = DockStyle.Fill;
            this.tableLayoutPanelPosition.Location = new Point(3, 16);
            this.tableLayoutPanelPosition.Name = "tableLayoutPanelPosition";
            this.tableLayoutPanelPosition.RowCount = 3;
            this.tableLayoutPanelPosition.RowStyles.Add(new RowStyle(SizeType.Absolute, 8F));
            this.tableLayoutPanelPosition.RowStyles.Add(new RowStyle(SizeType.Percent, 33.92857F));
            this.tableLayoutPanelPosition.RowStyles.Add(new RowStyle(SizeType.Percent, 66.07143F));
            this.tableLayoutPanelPosition.Size = new Size(288, 162);
            this.tableLayoutPanelPosition.TabIndex = 37;
            // 
            // tableLayoutPanelCorners
            // 
            this.tableLayoutPanelCorners.ColumnCount = 3;
            this.tableLayoutPanelCorners.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelCorners.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanelCorners.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            this.tableLayoutPanelCorners.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelCorners.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelCorners.Controls.Add(this.rdoTopLeft, 1, 0);
            this.tableLayoutPanelCorners.Controls.Add(this.rdoTopRight, 2, 0);
            this.tableLayoutPanelCorners.Controls.Add(this.rdoBottomLeft, 1, 1);
            this.tableLayoutPanelCorners.Controls.Add(this.rdoBottomRight, 2, 1);
            this.tableLayoutPanelCorners.Dock = DockStyle.Fill;
            this.tableLayoutPanelCorners.Location = new Point(3, 63);
            this.tableLayoutPanelCorners.Name = "tableLayoutPanelCorners";
            this.tableLayoutPanelCorners.RowCount = 2;
            this.tableLayoutPanelCorners.RowStyles.Add(new RowStyle(SizeType.Percent, 46.57534F));
            this.tableLayoutPanelCorners.RowStyles.Add(new RowStyle(SizeType.Percent, 53.42466F));
            this.tableLayoutPanelCorners.Size = new Size(282, 96);
            this.tableLayoutPanelCorners.TabIndex = 2;
            // 
            // rdoTopLeft
            // 
            this.rdoTopLeft.AutoSize = true;
            this.rdoTopLeft.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rdoTopLeft.Location = new Point(23, 3);
            this.rdoTopLeft.Name = "rdoTopLeft";
            this.rdoTopLeft.Size = new Size(107, 17);
            this.rdoTopLeft.TabIndex = 3;
            this.rdoTopLeft.Text = "Top left";
            this.rdoTopLeft.UseVisualStyleBackColor = true;
            this.rdoTopLeft.CheckedChanged += new EventHandler(this.rdoTopLeft_CheckedChanged);
            // 
            // rdoTopRight
            // 
            this.rdoTopRight.AutoSize = true;
            this.rdoTopRight.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rdoTopRight.Location = new Point(154, 3);
            this.rdoTopRight.Name = "rdoTopRight";
            this.rdoTopRight.Size = new Size(113, 17);
            this.rdoTopRight.TabIndex = 2;
            this.rdoTopRight.Text = "Top right";
            this.rdoTopRight.UseVisualStyleBackColor = true;
            this.rdoTopRight.CheckedChanged += new EventHandler(this.rdoTopRight_CheckedChanged);
            // 
            // rdoBottomLeft
            // 
            this.rdoBottomLeft.AutoSize = true;
            this.rdoBottomLeft.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rdoBottomLeft.Location = new Point(23, 47);
            this.rdoBottomLeft.Name = "rdoBottomLeft";
            this.rdoBottomLeft.Size = new Size(109, 17);
            this.rdoBottomLeft.TabIndex = 5;
            this.rdoBottomLeft.Text = "Bottom left";
            this.rdoBottomLeft.UseVisualStyleBackColor = true;
            this.rdoBottomLeft.CheckedChanged += new EventHandler(this.rdoBottomLeft_CheckedChanged);
            // 
            // rdoBottomRight
            // 
            this.rdoBottomRight.AutoSize = true;
            this.rdoBottomRight.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.rdoBottomRight.Location = new Point(154, 47);
            this.rdoBottomRight.Name = "rdoBottomRight";
            this.rdoBottomRight.Size = new Size(115, 17);
            this.rdoBottomRight.TabIndex = 4;
            this.rdoBottomRight.Text = "Bottom right";
            this.rdoBottomRight.UseVisualStyleBackColor = true;
            this.rdoBottomRight.CheckedChanged += new EventHandler(this.rdoBottomRight_CheckedChanged);
            // 
            // tableLayoutPanelPage
            // 
            this.tableLayoutPanelPage.ColumnCount = 4;
            this.tableLayoutPanelPage.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40F));
            this.tableLayoutPanelPage.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 10F));
            this.tableLayoutPanelPage.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 60F));
            this.tableLayoutPanelPage.Controls.Add(this.numericUpDown1, 3, 0);
            this.tableLayoutPanelPage.Controls.Add(this.lblPage, 1, 0);
            this.tableLayoutPanelPage.Dock = DockStyle.Fill;
            this.tableLayoutPanelPage.Location = new Point(3, 11);
            this.tableLayoutPanelPage.Name = "tableLayoutPanelPage";
            this.tableLayoutPanelPage.RowCount = 1;
            this.tableLayoutPanelPage.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelPage.Size = new Size(282, 46);
            this.tableLayoutPanelPage.TabIndex = 32;
            // 
            // numericUpDown1
            // 
            this.numericUpDown1.BackColor = Color.White;
            this.numericUpDown1.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.numericUpDown1.Location = new Point(133, 3);
            this.numericUpDown1.Name = "numericUpDown1";
            this.numericUpDown1.Size = new Size(122, 20);
            this.numericUpDown1.TabIndex = 14;
            this.numericUpDown1.ValueChanged += new EventHandler(this.numericUpDown1_ValueChanged);
            // 
            // lblPage
            // 
            this.lblPage.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.lblPage.AutoSize = true;
            this.lblPage.Font = new Font(FontFamily.GenericSansSerif, 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lblPage.Location = new Point(76, 0);
            this.lblPage.Name = "lblPage";
            this.lblPage.Size = new Size(41, 13);
            this.lblPage.TabIndex = 0;
            this.lblPage.Text = "Page:";
            this.lblPage.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // tableLayoutPanelButtons
            // 
            this.tableLayoutPanelButtons.ColumnCount = 3;
            this.tableLayoutPanelButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            this.tableLayoutPanelButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            this.tableLayoutPanelButtons.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 20F));
            this.tableLayoutPanelButtons.Controls.Add(this.btnApply, 1, 0);
            this.tableLayoutPanelButtons.Controls.Add(this.btnExit, 2, 0);
            this.tableLayoutPanelButtons.Dock = DockStyle.Fill;
            this.tableLayoutPanelButtons.Location = new Point(3, 832);
            this.tableLayoutPanelButtons.Name = "tableLayoutPanelButtons";
            this.tableLayoutPanelButtons.RowCount = 1;
            this.tableLayoutPanelButtons.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tableLayoutPanelButtons.Size = new Size(1033, 34);
            this.tableLayoutPanelButtons.TabIndex = 1;
            // 
            // btnExit
            // 
            this.btnExit.Image = global::PrivoRio.Properties.Resources.GetExitIcon();
            this.btnExit.ImageAlign = ContentAlignment.MiddleLeft;
            this.btnExit.Location = new Point(916, 3);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new Size(70, 26);
            this.btnExit.TabIndex = 1;
            this.btnExit.Text = "Exit";
            this.btnExit.TextAlign = ContentAlignment.MiddleRight;
            this.btnExit.UseVisualStyleBackColor = true;
            this.btnExit.Click += new EventHandler(this.btnExit_Click);
            // 
            // PdfAdvancedOption
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1039, 869);
            this.Controls.Add(this.tableLayoutPanelMain);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "PdfAdvancedOption";
            this.Text = "Signature options";
            this.TopMost = true;
            this.FormClosing += new FormClosingEventHandler(this.PdfAdvancedOption_FormClosing);
            this.Resize += new EventHandler(this.PdfAdvancedOption_Resize);
            this.tableLayoutPanelMain.ResumeLayout(false);
            this.tableLayoutPanelContent.ResumeLayout(false);
            this.groupBoxPreview.ResumeLayout(false);
            this.tableLayoutPanelPreview.ResumeLayout(false);
            this.Panel_SignPreview.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pbVisibleDigitalSign)).EndInit();
            this.tableLayoutPanelNavigation.ResumeLayout(false);
            this.tableLayoutPanelOptions.ResumeLayout(false);
            this.groupBoxAppearance.ResumeLayout(false);
            this.tableLayoutPanelAppearance.ResumeLayout(false);
            this.tableLayoutPanel13.ResumeLayout(false);
            this.tableLayoutPanel13.PerformLayout();
            this.tableLayoutPanelSamplePreview.ResumeLayout(false);
            this.panelSample.ResumeLayout(false);
            this.tableLayoutPanelSample.ResumeLayout(false);
            this.tableLayoutPanelSample.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.tableLayoutPanelSignatureType.ResumeLayout(false);
            this.tableLayoutPanelSignatureType.PerformLayout();
            this.tableLayoutPanelTextSize.ResumeLayout(false);
            this.tableLayoutPanelTextSize.PerformLayout();
            this.tableLayoutPanelValidation.ResumeLayout(false);
            this.tableLayoutPanelValidation.PerformLayout();
            this.groupBoxGeneral.ResumeLayout(false);
            this.tableLayoutPanelGeneral.ResumeLayout(false);
            this.tableLayoutPanelGeneral.PerformLayout();
            this.tableLayoutPanelDisplayInfo.ResumeLayout(false);
            this.tableLayoutPanelDisplayInfo.PerformLayout();
            this.tableLayoutPanel7.ResumeLayout(false);
            this.tableLayoutPanel7.PerformLayout();
            this.groupBoxPosition.ResumeLayout(false);
            this.tableLayoutPanelPosition.ResumeLayout(false);
            this.tableLayoutPanelCorners.ResumeLayout(false);
            this.tableLayoutPanelCorners.PerformLayout();
            this.tableLayoutPanelPage.ResumeLayout(false);
            this.tableLayoutPanelPage.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown1)).EndInit();
            this.tableLayoutPanelButtons.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// Carries the dialog and its result between the UI thread and the dialog thread; fileName
        /// is read only after Join, and stays null if the user cancels.
        /// </summary>
        private sealed class FileDialogRunner
        {
            public OpenFileDialog openFileDialog;

            public string fileName;

            internal void RunDialog(object param)
            {
                // A hidden, minimized, topmost owner keeps the dialog in front while the main form
                // is blocked in Join.
                using (Form owner = new Form() { TopMost = true, WindowState = FormWindowState.Minimized })
                {
                    DialogResult dialogResult = this.openFileDialog.ShowDialog(owner);
                    if (DialogResult.OK == dialogResult)
                    {
                        this.fileName = this.openFileDialog.FileName;
                    }
                }
            }
        }
    }
}

/*
 * Paints a panel as a group box whose caption is a check box, caching the drawing in an off-screen
 * bitmap that is rebuilt only while m_requiresRedraw is set. Property setters and the changed,
 * resize and mouse overrides set that flag and invalidate, and OnPaint rebuilds the bitmap once,
 * clears the flag and copies the bitmap to the screen. Toggling the check box sets Enabled on
 * every child control to the new Checked value and raises CheckedChanged. Controls added later
 * take the current Checked value through the ControlAdded handler that InitializeComponent
 * attaches.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace CommonToolLibrary.CustomGroupBoxes
{
  /// <summary>
  /// Represents a <see cref="Panel"/> that combines the design of a <see cref="GroupBox"/> and <see cref="CheckBox"/>. 
  /// </summary>
  public class CheckedGroupBox : Panel
  {
    /// <summary>
    /// Occurs whenever the <see cref="Checked"/> property of the <see cref="CheckedGroupBox"/> is changed.
    /// </summary>
    [Description("Occurs whenever the Checked property of the CheckBox is changed.")]
    public event EventHandler CheckedChanged;

    /// <summary>
    /// Off-screen bitmap sized to the control; OnResize disposes and replaces it.
    /// </summary>
    Image         m_backgroundImage;
    SolidBrush    m_foreground = new SolidBrush(Color.Black);
    /// <summary>
    /// Last pointer position seen by OnMouseMove, used by DetermineControlStates for the hover
    /// test.
    /// </summary>
    Point         m_mousePosition;
    Size          m_textSize;
    /// <summary>
    /// Starts true so the first OnPaint builds the bitmap before anything is copied to the screen.
    /// </summary>
    bool          m_requiresRedraw = true;
    Point         m_checkboxOffset = new Point(10, 0);
    /// <summary>
    /// Set only in OnPaint, so clicks and hover tests use the glyph bounds from the last repaint;
    /// before the first paint it is empty and matches no point.
    /// </summary>
    Rectangle     m_checkboxRectangle;
    /// <summary>
    /// Glyph bounds widened by the measured text width; OnPaint excludes this area from the frame
    /// so the border line does not run through the caption.
    /// </summary>
    Rectangle     m_checkboxAndText;
    CheckState    m_checked = CheckState.Checked;
    CheckBoxState m_checkBoxState = CheckBoxState.CheckedNormal;
    GroupBoxState m_groupBoxState = GroupBoxState.Normal;

    /// <summary>
    /// Represents a <see cref="Panel"/> that combines the design of a <see cref="GroupBox"/> and <see cref="CheckBox"/>.
    /// </summary>
    /// <remarks>
    /// Any <see cref="Control"/> added to a CheckedGroupBox has to be added to the <see cref="Controls"/> collection.
    /// </remarks>
    public CheckedGroupBox()
    {
      SetStyle(ControlStyles.UserPaint |
               ControlStyles.ResizeRedraw |
               ControlStyles.AllPaintingInWmPaint |
               ControlStyles.OptimizedDoubleBuffer, true);

      // Attaches the ControlAdded handler, so children added after this point start out enabled or
      // disabled to match Checked.
      InitializeComponent();

      // Bitmap rejects zero sizes, so each side is clamped to at least one pixel while the control
      // has no size yet.
      m_backgroundImage = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
      Invalidate();
    }

    /// <summary>
    /// Gets or sets the text shown by the control.
    /// </summary>
    [Description("Text shown by control")]
    [Category("Appearance")]
    [Browsable(true)]
    public override string Text
    {
      get => base.Text;
      set
      {
        base.Text = value;
        // The measured width is kept for OnPaint, which uses it to size the caption area cut out
        // of the frame.
        m_textSize = TextRenderer.MeasureText(value, Font);
        m_requiresRedraw = true;
        Invalidate();
      }
    }

    /// <summary>
    /// Gets or sets a value indicating whether the component is checked or not.
    /// </summary>
    [Description("Indicates whether the component is checked or not.")]
    [Category("Appearance")]
    [DefaultValue(true)]
    public bool Checked
    {
      get => m_checked == CheckState.Checked;
      set
      {
        m_checked = (value ? CheckState.Checked : CheckState.Unchecked);
        // Child controls are updated and CheckedChanged is raised on every assignment, even when
        // the value does not change.
        CheckBox_CheckedChanged(this, EventArgs.Empty);
        m_requiresRedraw = true;
        Invalidate();
      }
    }

    /// <inheritdoc />
    protected override void OnEnabledChanged(EventArgs e)
    {
      base.OnEnabledChanged(e);
      m_groupBoxState = Enabled ? GroupBoxState.Normal : GroupBoxState.Disabled;
      // A disabled control draws its caption in the system gray text color instead of ForeColor.
      m_foreground.Color = Enabled ? ForeColor : SystemColors.GrayText;
      m_requiresRedraw = true;
      Invalidate();
    }

    /// <inheritdoc />
    protected override void OnFontChanged(EventArgs e)
    {
      base.OnFontChanged(e);
      m_requiresRedraw = true;
      Invalidate();
    }

    /// <inheritdoc />
    protected override void OnForeColorChanged(EventArgs e)
    {
      base.OnForeColorChanged(e);
      m_foreground.Color = ForeColor;
      m_requiresRedraw = true;
      Invalidate();
    }

    /// <inheritdoc />
    protected override void OnResize(EventArgs e)
    {
      base.OnResize(e);
      // The old bitmap is released before being replaced by one matching the new size, again
      // clamped to at least 1x1.
      m_backgroundImage?.Dispose();
      m_backgroundImage = new Bitmap(Math.Max(1, Width), Math.Max(1, Height));
      m_requiresRedraw = true;
      Invalidate();
    }

    /// <inheritdoc />
    protected override void OnPaint(PaintEventArgs e)
    {
      if(m_requiresRedraw)
      {
        // Calculate the needed states
        using(Graphics g = Graphics.FromImage(m_backgroundImage))
        {
          g.SmoothingMode = SmoothingMode.AntiAlias;
          g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
          g.Clear(BackColor);

          // Sets the glyph state before drawing, combining enabled, hover and checked state.
          DetermineControlStates();

          // Draw the CheckBox
          CheckBoxRenderer.DrawCheckBox(g, m_checkboxOffset, m_checkBoxState);
          // Stores the glyph bounds for hit testing; for example, a 13x13 glyph at offset (10,0)
          // with text 50 wide gives a caption cut-out of (10,0,63,13).
          m_checkboxRectangle = new Rectangle(m_checkboxOffset, CheckBoxRenderer.GetGlyphSize(g, m_checkBoxState));

          m_checkboxAndText = new Rectangle(
            m_checkboxRectangle.X,
            m_checkboxRectangle.Y,
            m_checkboxRectangle.Width + m_textSize.Width,
            m_checkboxRectangle.Height);

          // Draw the Text
          g.DrawString(Text, Font, m_foreground, m_checkboxRectangle.Right, m_checkboxRectangle.Top);

          // Draw the GroupBox
          g.SetClip(m_checkboxAndText, CombineMode.Exclude);
          // The frame is drawn through the clip set just before, so it skips the check box and
          // caption; the clip is reset afterwards.
          GroupBoxRenderer.DrawGroupBox(g, ClientRectangle, " ", Font, m_groupBoxState);
          g.ResetClip();

          m_requiresRedraw = false;
        }
      }

      // Draw buffered image
      e.Graphics.DrawImage(m_backgroundImage, ClientRectangle);
    }

    /// <inheritdoc />
    protected override void OnMouseMove(MouseEventArgs e)
    {
      base.OnMouseMove(e);

      // The previous state is kept so the control is repainted only when hover actually changes
      // the glyph state, not on every mouse move.
      CheckBoxState old_checkBoxState = m_checkBoxState;
      m_mousePosition = e.Location;
      DetermineControlStates();

      if(old_checkBoxState != m_checkBoxState)
      {
        m_requiresRedraw = true;
        Invalidate();
      }
    }

    /// <inheritdoc />
    protected override void OnMouseClick(MouseEventArgs e)
    {
      base.OnMouseClick(e);
      // Only clicks inside the glyph toggle the state; clicks on the caption text or elsewhere are
      // ignored.
      if(m_checkboxRectangle.Contains(e.Location))
      {
        m_checked = (m_checked == CheckState.Checked ? CheckState.Unchecked : CheckState.Checked);
        CheckBox_CheckedChanged(this, EventArgs.Empty);
        m_requiresRedraw = true;
        Invalidate();
      }
    }

    private void CheckBox_CheckedChanged(object sender, EventArgs e)
    {
      foreach(Control control in Controls) control.Enabled = Checked;
      CheckedChanged?.Invoke(sender, e);
    }

    private void CheckGroupBox_ControlAdded(object sender, ControlEventArgs e)
    {
      // Keeps a newly added child in step with the current Checked value.
      e.Control.Enabled = Checked;
    }

    private void DetermineControlStates()
    {
      // Disabled wins over hover: when disabled, the glyph is drawn disabled even if the pointer
      // is over it. Only Checked and Unchecked are handled, and no other value is ever assigned to
      // m_checked.
      if(!Enabled)
      {
        switch(m_checked)
        {
          case CheckState.Unchecked:
            m_checkBoxState = CheckBoxState.UncheckedDisabled;
            break;
          case CheckState.Checked:
            m_checkBoxState = CheckBoxState.CheckedDisabled;
            break;
        }
      }
      else if(m_checkboxRectangle.Contains(m_mousePosition))
      {
        switch(m_checked)
        {
          case CheckState.Unchecked:
            m_checkBoxState = CheckBoxState.UncheckedHot;
            break;
          case CheckState.Checked:
            m_checkBoxState = CheckBoxState.CheckedHot;
            break;
        }
      }
      else
      {
        switch(m_checked)
        {
          case CheckState.Unchecked:
            m_checkBoxState = CheckBoxState.UncheckedNormal;
            break;
          case CheckState.Checked:
            m_checkBoxState = CheckBoxState.CheckedNormal;
            break;
        }
      }
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
      if(disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    private System.ComponentModel.IContainer components = null;

    /// <summary>
    /// Sets the control name and attaches the ControlAdded handler; layout is suspended during
    /// setup and resumed without forcing a layout pass.
    /// </summary>
    private void InitializeComponent()
    {
      SuspendLayout();
      Name = "CheckedGroupBox";
      ControlAdded += CheckGroupBox_ControlAdded;
      ResumeLayout(false);
    }
  }
}

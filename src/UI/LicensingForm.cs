/*
 * Collects a name, company and email in a separate Eto Form, built and shown from the constructor.
 * It is not shown through this Dialog. On submit, it writes a local license for that email and
 * re-checks it. On success it sets sucessfulSignUp and closes the form. Otherwise the form stays
 * open so the user can retry.
 */
using PluginUtils.Licensing;
using System;
using Eto.Drawing;
using Eto.Forms;
using SharedLicensing;
using PluginUtils.Account;
using Rhino.UI;
using PluginUtils;
using Rhino;

namespace ChonkRhino8.UI
{
    internal sealed class LicensingForm : Dialog
    {
        private TextBox txtName;
        private TextBox txtCompany;
        private TextBox txtEmail;

        private readonly Form form;
        /// <summary>
        /// Stays false until the click handler saves a license and the follow-up check reports Ok.
        /// </summary>
        internal bool sucessfulSignUp;

        public LicensingForm(RhinoDoc doc)
        {
            form = new Form();
            form.Title = "Chonk";
            form.ClientSize = new Size(400, 270);
            form.Resizable = false;
            form.BackgroundColor = Colors.GhostWhite;

            // Text boxes
            this.txtName = new TextBox
            {
                PlaceholderText = "Name",
                Width = 200,
                ShowBorder = false,
            };

            this.txtCompany = new TextBox
            {
                PlaceholderText = "Company",
                Width = 200,
                ShowBorder = false,
            };

            this.txtEmail = new TextBox
            {
                PlaceholderText = "Email",
                Width = 200,
                ShowBorder = false,
            };

            // Sign Up Button
            ButtonWithRoundedCorners btnSignUp = new ButtonWithRoundedCorners(0, 0, 200, 50, 5, Colors.Blue, "Submit");
			// Registration runs on mouse release over the custom button, because it is wired to
			// MouseUp.
			btnSignUp.MouseUp += RegisterButtonClick;

            // Create a panel that contains a vertical layout
            var divider1 = new Divider(200, 1);
            var divider2 = new Divider(200, 1);
            var panel = new Panel
            {
                BackgroundColor = Colors.White,
                Padding = 10,
                Content = new StackLayout
                {
                    Spacing = 5,
                    Items = {
                        txtName,
                        divider1,
                        txtCompany,
                        divider2,
                        txtEmail
                    }
                }
            };

            var formLayout = new DynamicLayout
            {
                Spacing = new Size(1, 10),
                Padding = new Padding(10)
            };

            var lblTitle = new Label
            {
                Text = "Sign Up for Chonk",
                TextAlignment = TextAlignment.Left,
                Font = new Font(FontFamilies.Sans, 10, FontStyle.None, FontDecoration.None),
                TextColor = Colors.DimGray,
                Width = 200,
                Height = 30
            };

            formLayout.AddCentered(lblTitle);
            formLayout.AddCentered(panel);
            // The cast picks the params Control[] overload, so a null row is placed between the
            // input panel and the submit button.
            formLayout.AddRow((Control[])null);
            formLayout.AddCentered(btnSignUp);
            form.Content = formLayout;
            // Show(doc) returns at once, so the constructor finishes while the form is still open.
            // The result arrives later through the click handler.
            form.Show(doc);
        }

        private void RegisterButtonClick(object? sender, MouseEventArgs e)
		{
			var n = new DataEntry();
            n.FullName = txtName.Text;
            n.Company = txtCompany.Text;
            // Only trailing spaces and line breaks are removed. Leading whitespace stays in the
            // email.
            var m = txtEmail.Text.TrimEnd(new char[] { ' ', '\n', '\r' });
            n.Email = m;
            // When the entry is rejected, the flag is cleared and nothing is written.
            if(!n.Successful())
            {
                Feedback.Give($"Please enter a valid email address");
                sucessfulSignUp = false;
                return;
            }
            // The fingerprint comes from the email alone, so the same address yields the same
            // fingerprint input. Both date fields are set to the current time.
            var f = FingerPrintCreator.Create(n.Email);
            var input = new SharedLicensing.Input(n.Email, f, DateTime.Now, DateTime.Now, n.FullName, false, false, "Chonk", 0);
            // The license is saved before it is checked. The check below reads back what was just
            // written.
            Check.SaveLicense(Utilities.GetLicensePath("Chonk"), input);

            // A failed check leaves the saved license file in place and keeps the form open.
            var c = new Check("Chonk"); var r = c.CheckLicense(5);
            if(!r.Ok) //local license not found
            {
                Feedback.Give(r.FeedBack);
                return; //so this form will stay open till the user closes it with the x button
            }

            sucessfulSignUp = true;
            Feedback.Give($"Succesfully registered for your free trial.");
            form.Close();
		}
	}
}

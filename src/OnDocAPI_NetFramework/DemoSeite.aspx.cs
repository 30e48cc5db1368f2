/*
 * Code-behind of a login page that checks credentials against App_Data/users.json and shows the
 * buttons a user's functions allow. On the first request it displays the assembly version and the
 * worker process uptime. A login compares the user id and a PBKDF2 password hash, records the
 * outcome in Session["LoggedIn"], and makes Button1 or Button2 visible according to the user's
 * Funktionen text. Those buttons redirect to clm.aspx and dt.aspx.
 */
using System;
using System.Data.SqlClient;
using System.Web;
using System.Web.Http;
using System.Web.UI;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;

namespace OnDocAPI_NetFramework
{
    public partial class DemoSeite : System.Web.UI.Page
    {
        /// <summary>
        /// One entry in users.json. Password holds "salt:hash" text, and Funktionen is free text
        /// searched for feature names.
        /// </summary>
        public class User
        {
            public string UserID { get; set; }
            public string Password { get; set; }
            public string Funktionen { get; set; }
        }

        protected void Page_Load(object sender, EventArgs e)
        {
            // Labels keep their Text in view state, so filling them on the first request is enough
            // for later postbacks.
            if (!IsPostBack)
            {
                lblVersion.Text = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

                var proc = System.Diagnostics.Process.GetCurrentProcess();
                // Uptime counts from the start of the hosting process. For 1 day, 2 h, 3 min and 4
                // s it shows "1d 2h 3m 4s", so hours never exceed 23.
                var uptime = DateTime.Now - proc.StartTime;

                lblUptime.Text = $"{uptime.Days}d {uptime.Hours}h {uptime.Minutes}m {uptime.Seconds}s";
            }
        }

        protected void btnLogin_Click(object sender, EventArgs e)
        {
            string jsonPath = Server.MapPath("~/App_Data/users.json");

            // A missing file only sets the message; the session is left unchanged.
            if (!File.Exists(jsonPath))
            {
                lblLoginError.Text = "Benutzerdaten nicht gefunden!";
                return;
            }

            string json = File.ReadAllText(jsonPath);
            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
            List<User> users = serializer.Deserialize<List<User>>(json);

            string userId = txtUserID.Text.Trim();
            // The password is trimmed too, so leading or trailing spaces typed in it are ignored
            // before hashing.
            string password = txtPassword.Text.Trim();

            // The first entry matching both checks wins. UserID is compared case-sensitively, and
            // because of && the costly hash is computed only for entries whose id matches.
            User user = users.Find(u => u.UserID == userId && PasswordMatches(u.Password, password));

            if (user != null)
            {
                lblLoginError.Text = "";
                
                // Both buttons are hidden first, so a later login with fewer functions does not
                // keep buttons from an earlier one.
                Button1.Visible=false;
                Button2.Visible = false;

                // This is a case-insensitive substring test; "CLM,JsonV" shows both buttons, and
                // any text that contains "clm" enables Button1.
                if (user.Funktionen.ToLower().Contains("clm"))
                {
                    Button1.Visible = true;
                }
                if (user.Funktionen.ToLower().Contains("jsonv"))
                {
                    Button2.Visible = true;
                }

                HttpContext.Current.Session["LoggedIn"] = true;
            }
            else
            {
                // A failed login records false and hides both buttons.
                HttpContext.Current.Session["LoggedIn"] = false;
                Button1.Visible = false;
                Button2.Visible = false;
            }
        }


        // The user file keeps each password as "salt:hash" (Base64, PBKDF2 with SHA-256), not as plain text.
        private static bool PasswordMatches(string stored, string password)
        {
            // A null stored value becomes "", which splits into one part and is rejected.
            string[] parts = (stored ?? "").Split(':');
            if (parts.Length != 2) return false;
            // The salt is the Base64-decoded first part, with 100000 iterations of SHA-256.
            // Malformed Base64 throws FormatException out of the login handler.
            using (var kdf = new System.Security.Cryptography.Rfc2898DeriveBytes(password, Convert.FromBase64String(parts[0]), 100000, System.Security.Cryptography.HashAlgorithmName.SHA256))
            {
                // 32 derived bytes, Base64-encoded, must equal the second part exactly.
                return Convert.ToBase64String(kdf.GetBytes(32)) == parts[1];
            }
        }

        protected void OpenPage1(object sender, EventArgs e)
        {
            // Response.Redirect ends the current response, so nothing after it runs.
            Response.Redirect("/clm.aspx");
        }

        protected void OpenPage2(object sender, EventArgs e)
        {
            Response.Redirect("/dt.aspx");
        }
    }


}

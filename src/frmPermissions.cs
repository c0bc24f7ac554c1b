/*
 * Builds a grid of check boxes, one per company still in Tally and per active permission, ticked
 * from this user's granted rows for this machine. Save posts every box, ticked or not, to
 * desktop/assign-permissions. Only a reply that Accepted approves goes on to StoreLocally, which
 * writes the same set into client_comp_permissions in one transaction. The form then closes with
 * OK. A local write failure is only logged and does not stop the close.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariVia
{
    /// <summary>
    /// What a phone user may see: for each company in Tally, the active app permissions as check
    /// boxes. Save sends them to the cloud, keeps them locally and closes with DialogResult.OK.
    /// </summary>
    public partial class frmPermissions : Form
    {
        private readonly int userId;
        // One box per company and permission; its Tag is (company guid, permission id).
        private readonly List<CheckBox> boxes = new List<CheckBox>();
        private FlowLayoutPanel pnlCompanies;
        private Button btnSave;
        private Button btnCancel;

        public frmPermissions(int userId)
        {
            this.userId = userId;
            InitializeComponent();
            LoadPermissions();
        }

        private void InitializeComponent()
        {
            this.Put(new Label(), 12, 10, 576, 20, "Tick what this user may see in the mobile app, for each company.");
            this.pnlCompanies = this.Put(new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BorderStyle = BorderStyle.FixedSingle }, 12, 36, 576, 380);
            this.btnSave = this.Put(new Button(), 382, 426, 100, 30, "Save");
            this.btnSave.Click += btnSave_Click;
            this.btnCancel = this.Put(new Button { DialogResult = DialogResult.Cancel }, 488, 426, 100, 30, "Cancel");
            this.CancelButton = this.btnCancel;
            this.MakeDialog("User permissions", 600, 468);
        }

        private void LoadPermissions()
        {
            DataTable companies = Globals.db.GetDataTable("select guid,name from company where inTally=1 order by name");
            // The permissions come back in rownum order, so the boxes in every company's row
            // follow that order.
            DataTable permissions = Globals.db.GetDataTable("select id,display_name from app_permissions where status=1 order by rownum");
            var granted = new HashSet<string>();
            using (var cmd = new SQLiteCommand("select comp_id,perm_id from client_comp_permissions where client_id=@client and machine_id=@machine and status=1", SQLiteDatabase.cnn))
            {
                cmd.Parameters.AddWithValue("@client", userId);
                cmd.Parameters.AddWithValue("@machine", Globals.mId);
                using (SQLiteDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The key has the form "comp|perm". It must match the key built for each
                        // box below, or boxes that were granted would show unticked.
                        granted.Add(reader[0] + "|" + reader[1]);
                    }
                }
            }

            Font bold = new Font(this.Font, FontStyle.Bold);
            foreach (DataRow company in companies.Rows)
            {
                string guid = company["guid"].ToString();
                pnlCompanies.Controls.Add(new Label { Text = company["name"].ToString(), UseMnemonic = false, Font = bold, AutoSize = true, Margin = new Padding(3, 10, 3, 3) });
                // This sizes the row for three 170-wide boxes per line, rounding up. For example,
                // 7 permissions gives (7 + 2) / 3 = 3 lines, which is 90 pixels. With no active
                // permissions the row is 0 high.
                var row = new FlowLayoutPanel { Size = new Size(540, (permissions.Rows.Count + 2) / 3 * 30) };
                foreach (DataRow permission in permissions.Rows)
                {
                    long permId = Convert.ToInt64(permission["id"]);
                    var box = new CheckBox { Text = permission["display_name"].ToString(), UseMnemonic = false, Size = new Size(170, 24), Tag = (guid, permId), Checked = granted.Contains(guid + "|" + permId) };
                    row.Controls.Add(box);
                    boxes.Add(box);
                }
                pnlCompanies.Controls.Add(row);
            }
            // With no companies there are no boxes and nothing to send, so Save stays disabled.
            if (companies.Rows.Count == 0)
            {
                pnlCompanies.Controls.Add(new Label { Text = "There are no companies from Tally yet. Start Tally and refresh the company list first.", AutoSize = true });
                btnSave.Enabled = false;
            }
        }

        private async void btnSave_Click(object sender, EventArgs e)
        {
            // Unticked boxes are sent with status 0, so the cloud gets the full set for this user
            // and machine rather than only the additions.
            var body = new JObject
            {
                ["machineId"] = Globals.mId.ToString(),
                ["userId"] = userId.ToString(),
                ["permissions"] = new JArray(boxes.Select(box =>
                {
                    var (guid, permId) = ((string, long))box.Tag;
                    return new JObject { ["companyId"] = guid, ["permId"] = permId, ["status"] = box.Checked ? 1 : 0 };
                }))
            };
            // The button stays disabled while the request is awaited, so a second click cannot
            // post twice. It is enabled again whatever the reply was.
            btnSave.Enabled = false;
            string reply = await Globals.PostApi("desktop/assign-permissions", body.ToString(Formatting.None));
            btnSave.Enabled = true;
            // On a refusal the form stays open with the boxes as the user left them, and nothing
            // is written locally.
            if (!Accepted(reply))
            {
                Globals.writeLog("frmPermissions", "assign-permissions reply: " + reply);
                MessageBox.Show("The permissions could not be sent to the cloud. Please check the internet connection and try again.", "Permissions not saved", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                StoreLocally();
            }
            catch (Exception ex)
            {
                // The cloud has them; the local copy only ticks the boxes the next time.
                Globals.writeLog("frmPermissions", ex.ToString());
            }
            // Setting DialogResult on a form shown as a dialog closes it.
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>An empty reply, one that is not JSON or one whose status is FAIL is a refusal.</summary>
        private static bool Accepted(string reply)
        {
            try
            {
                // The status comparison ignores case, so "fail" also counts as a refusal. A JSON
                // object without a status field is accepted, because the cast gives null and
                // "FAIL" does not equal null.
                return reply != "" && !"FAIL".Equals((string)JObject.Parse(reply)["status"], StringComparison.OrdinalIgnoreCase);
            }
            catch (JsonReaderException)
            {
                return false;
            }
        }

        private void StoreLocally()
        {
            // All the rows are committed together. If any insert throws, the transaction is
            // disposed without Commit and none of the rows are kept.
            using (SQLiteTransaction transaction = SQLiteDatabase.cnn.BeginTransaction())
            using (var cmd = new SQLiteCommand("insert or replace into client_comp_permissions(client_id,machine_id,comp_id,perm_id,status) values (@client,@machine,@comp,@perm,@status)", SQLiteDatabase.cnn, transaction))
            {
                cmd.Parameters.AddWithValue("@client", userId);
                cmd.Parameters.AddWithValue("@machine", Globals.mId);
                // The three parameters are created once and given new values for each box before
                // every ExecuteNonQuery. Insert or replace overwrites the earlier status of the
                // same user, machine, company and permission.
                SQLiteParameter comp = cmd.Parameters.Add("@comp", DbType.String);
                SQLiteParameter perm = cmd.Parameters.Add("@perm", DbType.Int64);
                SQLiteParameter status = cmd.Parameters.Add("@status", DbType.Int32);
                foreach (CheckBox box in boxes)
                {
                    (comp.Value, perm.Value) = ((string, long))box.Tag;
                    status.Value = box.Checked ? 1 : 0;
                    cmd.ExecuteNonQuery();
                }
                transaction.Commit();
            }
        }
    }
}

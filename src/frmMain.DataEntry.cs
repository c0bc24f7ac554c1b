/*
 * Sends each record in a parsed JSON batch through the matching txl insert call and records the
 * outcome in the local data_entry table, so a record already tried is not sent again. For each
 * company it handles invoices, then vouchers, parties and quotations. Each id is looked up in
 * data_entry, inserted when absent, and then passed to UpdateDE with either the new or the stored
 * status. The busy flag and the data-entry label stay on while this runs and are cleared in the
 * finally block.
 */
#region General using directives

using DeviceId;
using System;
using System.Data;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Security;
using System.Windows.Forms;
#endregion
namespace BrariVia
{
	public partial class frmMain : Form
	{
		/// <summary>
		/// jsonData must have a data array whose entries carry companyName plus invoice, voucher,
		/// party and quotation arrays. Each item's id must parse as an int. A missing array or a
		/// non-numeric id throws, and the rest of the batch is then skipped.
		/// </summary>
		private void InsertVouchers(dynamic jsonData)
		{
			try
			{
				string errorMessage = "";
				int status = 0;
				this.isBusy = true;
				this.lblDataEntry.Visible = true;
				this.showDataEntry = true;
				this.Blink("DATAENTRY");
				for (int i = 0; i < jsonData.data.Count; i++)
				{
					// Pumps pending window messages once per company, not once per item.
					System.Windows.Forms.Application.DoEvents();
					string companyName = jsonData.data[i].companyName.Value;
					for (int j = 0; j < jsonData.data[i].invoice.Count; j++)
					{
						// Any existing row counts as handled, whether its status is 1 or 2, so a
						// failed item is not resent here.
						DataTable dataEntry = Globals.db.GetDataTable("select status, status_desc from data_entry where req_type = 'INVOICE' and req_id = " + int.Parse(jsonData.data[i].invoice[j].id.Value.ToString()));
						if (dataEntry.Rows.Count == 0)
						{
							errorMessage = this.txl.InsertInvoice(companyName, jsonData.data[i].invoice[j].ToString());
							// Only the exact reply "SUCCESS" gives status 1. Any other reply,
							// including null, gives 2, and that text is kept as the description.
							status = ((errorMessage == "SUCCESS") ? 1 : 2);
							// Single quotes are doubled so the message can sit inside the SQL
							// literal, and a null message is stored as empty text. For example,
							// it's is stored as it''s.
							Globals.db.ExecuteNonQuery("insert into data_entry(req_id,req_type,status,status_desc) values (" + int.Parse(jsonData.data[i].invoice[j].id.Value.ToString()) + ",'INVOICE'," + status + ",'" + (errorMessage ?? "").Replace("'", "''") + "')", false);
						}
						else
						{
							// Reuses the outcome saved by an earlier run instead of calling txl
							// again.
							status = Convert.ToInt32(dataEntry.Rows[0]["status"].ToString());
							errorMessage = dataEntry.Rows[0]["status_desc"].ToString();
						}
						// Called for every item, new or previously recorded.
						this.UpdateDE(int.Parse(jsonData.data[i].invoice[j].id.Value.ToString()), "INVOICE", status, errorMessage);
					}
					// Vouchers, parties and quotations below follow the same lookup, insert and
					// report steps, each with its own req_type.
					for (int j = 0; j < jsonData.data[i].voucher.Count; j++)
					{
						DataTable dataEntry = Globals.db.GetDataTable("select status, status_desc from data_entry where req_type = 'VOUCHER' and req_id = " + int.Parse(jsonData.data[i].voucher[j].id.Value.ToString()));
						if (dataEntry.Rows.Count == 0)
						{
							errorMessage = this.txl.InsertVoucher(companyName, jsonData.data[i].voucher[j].ToString());
							status = ((errorMessage == "SUCCESS") ? 1 : 2);
							Globals.db.ExecuteNonQuery("insert into data_entry(req_id,req_type,status,status_desc) values (" + int.Parse(jsonData.data[i].voucher[j].id.Value.ToString()) + ",'VOUCHER'," + status + ",'" + (errorMessage ?? "").Replace("'", "''") + "')", false);
						}
						else
						{
							status = Convert.ToInt32(dataEntry.Rows[0]["status"].ToString());
							errorMessage = dataEntry.Rows[0]["status_desc"].ToString();
						}
						this.UpdateDE(int.Parse(jsonData.data[i].voucher[j].id.Value.ToString()), "VOUCHER", status, errorMessage);
					}
					for (int j = 0; j < jsonData.data[i].party.Count; j++)
					{
						DataTable dataEntry = Globals.db.GetDataTable("select status, status_desc from data_entry where req_type = 'PARTY' and req_id = " + int.Parse(jsonData.data[i].party[j].id.Value.ToString()));
						if (dataEntry.Rows.Count == 0)
						{
							errorMessage = this.txl.InsertParty(companyName, jsonData.data[i].party[j].ToString());
							status = ((errorMessage == "SUCCESS") ? 1 : 2);
							Globals.db.ExecuteNonQuery("insert into data_entry(req_id,req_type,status,status_desc) values (" + int.Parse(jsonData.data[i].party[j].id.Value.ToString()) + ",'PARTY'," + status + ",'" + (errorMessage ?? "").Replace("'", "''") + "')", false);
						}
						else
						{
							status = Convert.ToInt32(dataEntry.Rows[0]["status"].ToString());
							errorMessage = dataEntry.Rows[0]["status_desc"].ToString();
						}
						this.UpdateDE(int.Parse(jsonData.data[i].party[j].id.Value.ToString()), "PARTY", status, errorMessage);
					}
					for (int j = 0; j < jsonData.data[i].quotation.Count; j++)
					{
						DataTable dataEntry = Globals.db.GetDataTable("select status, status_desc from data_entry where req_type = 'QUOTATION' and req_id = " + int.Parse(jsonData.data[i].quotation[j].id.Value.ToString()));
						if (dataEntry.Rows.Count == 0)
						{
							errorMessage = this.txl.InsertQuotation(companyName, jsonData.data[i].quotation[j].ToString());
							status = ((errorMessage == "SUCCESS") ? 1 : 2);
							Globals.db.ExecuteNonQuery("insert into data_entry(req_id,req_type,status,status_desc) values (" + int.Parse(jsonData.data[i].quotation[j].id.Value.ToString()) + ",'QUOTATION'," + status + ",'" + (errorMessage ?? "").Replace("'", "''") + "')", false);
						}
						else
						{
							status = Convert.ToInt32(dataEntry.Rows[0]["status"].ToString());
							errorMessage = dataEntry.Rows[0]["status_desc"].ToString();
						}
						this.UpdateDE(int.Parse(jsonData.data[i].quotation[j].id.Value.ToString()), "QUOTATION", status, errorMessage);
					}
				}
			}
			catch (Exception exc)
			{
				// An exception ends the whole batch. Rows already written to data_entry remain, so
				// a later run skips those items.
				Globals.writeLog("InsertVouchers", "Exception = " + exc.ToString());
			}
			finally
			{
				// Runs even after an exception, so the busy state and the label are always reset.
				this.isBusy = false;
				this.lblDataEntry.Visible = false;
				this.showDataEntry = false;
			}
		}
	} 
}

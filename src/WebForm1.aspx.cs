using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.SessionState;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text.RegularExpressions;
using System.Data.SqlClient;


namespace Busca
{
	/// <summary>
	/// Summary description for WebForm1.
	/// </summary>
	public class WebForm1 : System.Web.UI.Page
	{
		protected System.Web.UI.WebControls.Label Label1;
		protected System.Web.UI.WebControls.TextBox txtSearch;
		//To accomodate future enhancements that parse human searches into Boolean operators
		//which get substituted into the WHERE clause in the SP, the number of params in the SqlCommand.Parameter
		//collection must be static, so we accomodate the largest potential size needed, but always
		//check if the Word param collection item exists in the viewstate before setting the Value property
		private const int MAX_UBOUND_WORDS = 9;   

		
		protected System.Web.UI.WebControls.Button btnSearch;
		protected System.Web.UI.WebControls.RadioButtonList rbAnyAll;
		protected System.Web.UI.WebControls.DataGrid dgResults;
		protected System.Web.UI.WebControls.Label lblNoResults;
		protected System.Data.SqlClient.SqlDataAdapter daWebLex;
		protected System.Data.SqlClient.SqlCommand sqlSelectCommand1;
		protected DataSet1 dsWebLex;
		protected System.Data.SqlClient.SqlConnection conWebLex;
	

		/// <summary>
		/// Runs on every request, refilling the grid from the stored keywords before any click or
		/// paging event fires.
		/// </summary>
		private void Page_Load(object sender, System.EventArgs e)
		{
			//For the datagrid paging to lose selected item (Match Any or Match All post back, grr)
			this.Page.RegisterHiddenField("__EVENTTARGET", "btnSearch");
			this.PopulateGrid();
		}


		private void PopulateGrid()
		{
			//Set the query parm for the stored procedure
			if  (this.rbAnyAll.Items[0].Selected)
				this.daWebLex.SelectCommand.Parameters["@SearchType"].Value = 0;
			else
				this.daWebLex.SelectCommand.Parameters["@SearchType"].Value = 1;

			bool blnFoundWords = false;
			int nWord = 0; 
			//set all collection items to null replacing from the Viewstate as we find the matches

			for (nWord = 0; nWord <= MAX_UBOUND_WORDS; nWord++ )
			{
				this.daWebLex.SelectCommand.Parameters["@Word" + nWord].Value = null; 
			}
			for (nWord = 0; nWord <= MAX_UBOUND_WORDS; nWord++ )
			{
				// Keywords come from ViewState rather than the text box, so paging and radio
				// changes reuse the words of the last search.
				if (this.ViewState["@Word" + nWord] != null && (string)this.ViewState["@Word" + nWord] != "")
				{
					blnFoundWords = true;
					this.daWebLex.SelectCommand.Parameters["@Word" + nWord].Value = this.ViewState["@Word" + nWord];  
				}
			}

			this.dsWebLex.Clear();
			//execute the sp with the params in the collection
			daWebLex.Fill(this.dsWebLex);
			//populate the datagrid
			this.DataBind();
			
			//Display appropriate results panel if there were or were not results
			if (dgResults.Items.Count == 0)
			{
				dgResults.Visible = false;
				// An empty grid with no keywords is the initial page state, so no message is shown
				// then.
				if (blnFoundWords)  //Only display message if they searched on something
					lblNoResults.Visible = true;
			}
			else
			{
				dgResults.Visible = true;
				lblNoResults.Visible = false;
				UpdateFooter();
			}
		}

		#region Web Form Designer generated code
		override protected void OnInit(EventArgs e)
		{
			//
			// CODEGEN: This call is required by the ASP.NET Web Form Designer.
			//
			InitializeComponent();
			base.OnInit(e);
		}
		
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{    
			System.Configuration.AppSettingsReader configurationAppSettings = new System.Configuration.AppSettingsReader();
			this.daWebLex = new System.Data.SqlClient.SqlDataAdapter();
			this.sqlSelectCommand1 = new System.Data.SqlClient.SqlCommand();
			this.conWebLex = new System.Data.SqlClient.SqlConnection();
			this.dsWebLex = new Busca.DataSet1();
			((System.ComponentModel.ISupportInitialize)(this.dsWebLex)).BeginInit();
			this.dgResults.PageIndexChanged += new System.Web.UI.WebControls.DataGridPageChangedEventHandler(this.dgResults_PageIndexChanged);
			this.btnSearch.Click += new System.EventHandler(this.btnSearch_Click);
			// 
			// daWebLex
			// 
			this.daWebLex.SelectCommand = this.sqlSelectCommand1;
			this.daWebLex.TableMappings.AddRange(new System.Data.Common.DataTableMapping[] {
																							   new System.Data.Common.DataTableMapping("Table", "dbo.SearchWebLex", new System.Data.Common.DataColumnMapping[] {
																																																	 new System.Data.Common.DataColumnMapping("Title", "Title"),
																																																	 new System.Data.Common.DataColumnMapping("URL", "URL")}),
																							   new System.Data.Common.DataTableMapping("Table1", "Table1", new System.Data.Common.DataColumnMapping[] {
																																																		   new System.Data.Common.DataColumnMapping("Title", "Title"),
																																																		   new System.Data.Common.DataColumnMapping("URL", "URL")})});
			// 
			// sqlSelectCommand1
			// 
			this.sqlSelectCommand1.CommandText = "dbo.[SearchWebLex]";
			this.sqlSelectCommand1.CommandType = System.Data.CommandType.StoredProcedure;
			this.sqlSelectCommand1.Connection = this.conWebLex;
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@RETURN_VALUE", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.ReturnValue, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@SearchType", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word0", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word1", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word2", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word3", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word4", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word5", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word6", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word7", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word8", System.Data.SqlDbType.VarChar, 30));
			this.sqlSelectCommand1.Parameters.Add(new System.Data.SqlClient.SqlParameter("@Word9", System.Data.SqlDbType.VarChar, 30));
			// 
			// conWebLex
			// 
			this.conWebLex.ConnectionString = ((string)(configurationAppSettings.GetValue("conWebLex.ConnectionString", typeof(string))));
			// 
			// dsWebLex
			// 
			this.dsWebLex.DataSetName = "DataSet1";
			this.dsWebLex.Locale = new System.Globalization.CultureInfo("en-US");
			this.dsWebLex.Namespace = "http://www.tempuri.org/DataSet1.xsd";
			this.Load += new System.EventHandler(this.Page_Load);
			((System.ComponentModel.ISupportInitialize)(this.dsWebLex)).EndInit();

		}
		#endregion

		/// <summary>
		/// Page_Load has already refilled the DataSet on this postback, so rebinding here only
		/// switches the page.
		/// </summary>
		private void dgResults_PageIndexChanged(object source, System.Web.UI.WebControls.DataGridPageChangedEventArgs e)
		{
			dgResults.CurrentPageIndex = e.NewPageIndex;
			this.DataBind();
			UpdateFooter();
		}

		private void SetSearchParms()
		{
			//To accomodate future enhancements that parse human searches into Boolean operators
			//which get substituted into the WHERE clause in the SP, the number of params in the SqlCommand.Parameter
			//collection must be static, so we accomodate the largest potential size needed, but always
			//check if the Word param collection item exists in the viewstate before setting the Value property
			

			int nWord = 0;
			
			// Punctuation is replaced or removed before splitting, so "a-b" becomes the two
			// keywords "a" and "b".
			string[] arrKeywords = this.ParseWords(this.StripSpecialCharacters(this.txtSearch.Text));

			// A blank search box leaves the previous keywords in ViewState, so the prior search is
			// run again.
			if (arrKeywords != null)
			{
				int nSizeOfKeyArray = arrKeywords.Length;
				// Only the first MAX_UBOUND_WORDS + 1 keywords are kept, so with 12 keywords slots
				// @Word0 to @Word9 get values.
				if (nSizeOfKeyArray > MAX_UBOUND_WORDS + 1)
					nSizeOfKeyArray = MAX_UBOUND_WORDS + 1;  //Disregard the trailing keywords and use the Ubound maximum
				
				//intialize the Viewstate collection with the parms to the function
				//we will test after this block that they exist and either use them to set the SqlCommand.Parameter collection value
				//or set the value (member of the  SqlCommand.Parameter collection) to null

				for (nWord = 0; nWord <= MAX_UBOUND_WORDS; nWord++ )
				{
					this.ViewState["@Word" + nWord] = null;
				}

				for (nWord = 0; nWord < nSizeOfKeyArray; nWord++ )
				{
					if (arrKeywords[nWord] != "")
						this.ViewState["@Word" + nWord] = arrKeywords[nWord]; 
				}
			}
			
			//So results appear at the beginning of the result set always
			dgResults.CurrentPageIndex = 0;
		}

		/// <summary>
		/// Splits text into runs of word characters; returns null for null or empty input, and an
		/// empty array when no word characters are present.
		/// </summary>
		private string[] ParseWords(string strText)
		{
			if (strText == null || strText == "")
				return null;
			
			string strExpression = @"\w+";
			MatchCollection mWords = Regex.Matches(strText, strExpression);
			string[] strReturn = new string[mWords.Count];

			for ( int i = 0; i < strReturn.Length; i++ )
			{
				strReturn[i] = mWords[i].Value;
			}
			
			return strReturn;
		}

		/// <summary>
		/// Characters in the first list become spaces so they separate words; those in the second
		/// are deleted, joining the text around them.
		/// </summary>
		private string StripSpecialCharacters( string strContent )
		{
			//Scrub string to remove punctuation for full text search
			string[] strReplacementsSpace  = {@"\t", @"\n", @"\r", "&", @"\*", @"\+", ",", ";", "-", @"\.", "/", "{", "}", @"\|",
											 "~", "<", ">", ":", "=", "_"};
			// Entries are regex patterns, which is why metacharacters such as $, ( and ? are
			// escaped.
			string[] strReplacementsNoSpace = {"!", "\"", "#", @"\$", "%", "'", @"\(", @"\)", @"\[", @"\]", @"\?", "@", "©", @"\^"};
			int nIndex = 0;
			for ( nIndex = 0; nIndex < strReplacementsSpace.Length; nIndex++ )
				strContent = Regex.Replace(strContent, strReplacementsSpace[nIndex], " ");

			for ( nIndex = 0; nIndex < strReplacementsNoSpace.Length; nIndex++ )
				strContent = Regex.Replace(strContent, strReplacementsNoSpace[nIndex], "");

			return strContent;
		}

		private void btnSearch_Click(object sender, System.EventArgs e)
		{
			this.SetSearchParms();
			this.PopulateGrid();
		}

		private void UpdateFooter()
		{
			// Footer range is 1-based, for example page index 2 with page size 10 gives items 21
			// to 30, capped at the row count.
			int Start = dgResults.CurrentPageIndex * dgResults.PageSize + 1;
			int End = Start + dgResults.PageSize - 1;
			if(End > dsWebLex.Tables[0].Rows.Count)
				End = dsWebLex.Tables[0].Rows.Count;

			//Put the info into the footer
			dgResults.Columns[2].FooterText = "Items: " + Start + " to "
				+ End.ToString() + " of " + dsWebLex.Tables[0].Rows.Count.ToString();
			this.DataBind();

		}

	}
}

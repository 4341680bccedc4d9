<%@ Page language="c#" Codebehind="WebForm1.aspx.cs" AutoEventWireup="false" Inherits="Busca.WebForm1" %>
<!DOCTYPE HTML PUBLIC "-//W3C//DTD HTML 4.0 Transitional//EN" >
<HTML>
	<HEAD>
		<title>Busca</title>
	</HEAD>
	<body>
		<form id="Form1" method="post" runat="server">
			<P><asp:Label id="Label1" runat="server" Font-Bold="True">Search dbWebLex</asp:Label></P>
			<P>
				<asp:TextBox id="txtSearch" runat="server" Columns="40"></asp:TextBox>
				<asp:Button id="btnSearch" runat="server" Text="Search"></asp:Button></P>
			<asp:RadioButtonList id="rbAnyAll" runat="server" RepeatDirection="Horizontal">
				<asp:ListItem Selected="True">Match Any</asp:ListItem>
				<asp:ListItem>Match All</asp:ListItem>
			</asp:RadioButtonList>
			<asp:DataGrid id="dgResults" runat="server" DataSource='<%# dsWebLex %>' AllowPaging="True" PageSize="10" ShowFooter="True" AutoGenerateColumns="False">
				<Columns>
					<asp:BoundColumn DataField="Title" HeaderText="Title"></asp:BoundColumn>
					<asp:BoundColumn DataField="URL" HeaderText="URL"></asp:BoundColumn>
					<asp:HyperLinkColumn Text="Open" DataNavigateUrlField="URL" HeaderText="Link"></asp:HyperLinkColumn>
				</Columns>
			</asp:DataGrid>
			<asp:Label id="lblNoResults" runat="server" Visible="False">No results were found.</asp:Label>
		</form>
	</body>
</HTML>

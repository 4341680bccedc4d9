using System;

namespace Busca
{
	/// <summary>
	/// The DataSet of the search results; Fill creates its table dbo.SearchWebLex through the
	/// adapter's table mapping.
	/// </summary>
	public class DataSet1 : System.Data.DataSet
	{
	}
}

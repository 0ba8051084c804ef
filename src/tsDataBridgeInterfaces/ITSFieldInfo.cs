using System;

namespace Sage.Data.Pervasive
{
	/// <summary>
	/// A field of a database table, as the data bridge describes it.
	/// </summary>
	public interface ITSFieldInfo
	{
		/// <summary>
		/// The generator casts each inserted or updated value to this type's full name.
		/// </summary>
		Type DataType
		{
			get;
		}

		// XML definition of the field
		string GetXml();
	}
}

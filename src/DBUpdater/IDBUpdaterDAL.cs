using System;
using System.Data.SqlClient;

namespace Velletec.Library.DataAccess.DBUpdater
{
	/// <summary>
	/// Call SetUpdating(true) before running scripts and SetUpdating(false) only after they finish,
	/// so an interrupted update leaves IsUpdating true.
	/// </summary>
	interface IDBUpdaterDAL
	{
		Transaction BeginTransaction();
		bool Commit();
		void Rollback(Exception ex);
		int GetCurrentDBVersion(string name);
		
		/// <summary>
		/// Used for executing scripts that are separated by 'GO' keyword.
		/// </summary>
		/// <param name="go"></param>
		void ExecuteNonQuery(string go);

		/// <summary>
		/// Find out whether the db is already being updated. Or whether last update was aborted before
		/// finishing.
		/// </summary>
		/// <returns>True - the database is being updated or the last update crashed while processing.
		/// False - db is OK.</returns>
		bool IsUpdating();

		/// <summary>
		/// Called whenever the database update should start to let the database know it is being
		/// updated.
		/// </summary>
		/// <param name="updating">True - is updating. False - DB is updated.</param>
		void SetUpdating(bool updating);
	}
}

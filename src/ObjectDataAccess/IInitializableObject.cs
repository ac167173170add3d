namespace Velletec.Library.DataAccess.ObjectDataAccess
{
	/// <summary>
	/// Defines interface for an object which needs to initialize itself after it is being retrieved from DB.
	/// </summary>
	public interface IInitializableObject
	{
		/// <summary>
		/// This method is called every time the object is returned by the ObjectDataAccess.GetByCriteria or
		/// ObjectDataAccess.GetById methods. Thus it is mostly usefull when the object requires some more 
		/// attributes to be loaded apart from the database.
		/// </summary>
		void InitializeObject();
	}
}

#region using
using System;
using System.Collections.Generic;
#endregion

namespace Velletec.Library.DataAccess.ObjectDataAccess
{
	/// <summary>
	/// This extends the IDataAccess interface with operations which translate the business objects
	/// into commands.
	/// </summary>
	public interface IObjectDataAccess : IDataAccess, ITransactional
	{
		/// <summary>
		/// Checks to see if an item is stored in the database with the given id.
		/// </summary>
		/// <param name="id">Unique identifier of the item</param>
		/// <param name="type">type to determine database table</param>
		/// <returns>True if the item exists, False otherwise</returns>
		bool Exists(object id, Type type);

		/// <summary>
		/// Checks to see if an item is stored in the database with the given id.
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <param name="id">Unique identifier of the item</param>
		/// <returns>True if the item exists, False otherwise</returns>
		bool Exists<T>(object id);

		/// <summary>
		/// Checks to see if an item is stored in the database with the provided
		/// critera. Instead of this this method is more efficient.
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <param name="constraint">Condition to be met by the item</param>
		/// <returns>True if a match is found, False otherwise</returns>
		bool ExistsByCriteria<T>(Constraint constraint);

		/// <summary>
		/// Returns a list of all items found in the database
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <returns>List of all found items in the database</returns>
		List<T> GetAll<T>();

		/// <summary>
		/// Using this method allows you to retrieve a list of items that
		/// match the supplied criteria.
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <param name="constraint">Constraint to select objects by</param>
		/// <returns></returns>
		List<T> GetAllByCriteria<T>(Constraint constraint);

		/// <summary>
		/// Finds the first object that matches a condition in the database
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <param name="constraint">The condition that an object must match</param>
		/// <returns>Returns the first object that matches the condition</returns>
		T GetByCriteria<T>(Constraint constraint);

		/// <summary>
		/// Uses an id to find and return an item from the database
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <param name="id">The id to search for</param>
		/// <returns>Returns the matching object found in the database</returns>
		T GetById<T>(object id);

		/// <summary>
		/// Inserts a new business object into the database
		/// </summary>
		/// <param name="obj">Business object to be inserted.</param>
		/// <returns>Number of affected rows in table.</returns>
		int Insert(object obj);

		/// <summary>
		/// Updates an existing business object in the database
		/// </summary>
		/// <param name="obj">Object to be updated</param>
		/// <returns>Number of affected rows in table.</returns>
		int Update(object obj);

		/// <summary>
		/// Deleted on object from the database with the supplied id
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <param name="id">The unique id</param>
		/// <returns>Number of affected rows in table.</returns>
		int Delete<T>(object id);

		/// <summary>
		/// Deletes the supplied object in the database
		/// </summary>
		/// <param name="obj">Object to be deleted</param>
		/// <returns>Number of affected rows in table.</returns>
		int Delete(object obj);

		/// <summary>
		/// Deletes all items found in the database that match the supplied critera
		/// </summary>
		/// <typeparam name="T">Type to determine the database table</typeparam>
		/// <param name="constraint">The condition that an object must match in orther to be deleted</param>
		/// <returns>Number of affected rows in table.</returns>
		int DeleteByCriteria<T>(Constraint constraint);

		/// <summary>
		/// Used to select a command that returns an object as a result.
		/// </summary>
		/// <typeparam name="TReturn">Class denoting schema for the result.</typeparam>
		/// <param name="key">Key identifying a command.</param>
		/// <returns></returns>
		T GetFromCommand<T>(Enum commandKey);

		/// <summary>
		/// Used to select a command that returns an object as a result.
		/// </summary>
		/// <typeparam name="TReturn">Class denoting schema for the result set.</typeparam>
		/// <param name="key">Key identifying a command.</param>
		/// <returns></returns>
		List<T> GetAllFromCommand<T>(Enum commandKey);

		/// <summary>
		/// Used to select pseudo-stored procedure identified by key and create object from the result.
		/// </summary>
		/// <typeparam name="TReturn">Class denoting table schema for the result set.</typeparam>
		/// <param name="commandDefinition">CommandDefinition object.</param>
		/// <returns></returns>
		T GetFromCommand<T>(CommandDefinition commandDefinition);

		/// <summary>
		/// Used to select pseudo-stored procedure identified by key and create list of objects from the result.
		/// </summary>
		/// <typeparam name="TReturn">Class denoting table schema for the result set.</typeparam>
		/// <param name="commandDefinition">CommandDefinition object.</param>
		/// <returns></returns>
		List<T> GetAllFromCommand<T>(CommandDefinition commandDefinition);
		
		/// <summary>
		/// Counts all items of type T.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <returns></returns>
		int CountAll<T>();

		/// <summary>
		/// Counts how many items match the constraint given.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="constraint"></param>
		/// <returns></returns>
		int CountAllByCriteria<T>(Constraint constraint);

		/// <summary>
		/// Based on state of the members of the object, it either deletes the object, inserts it, updates it,
		/// or does nothing.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		/// <remarks>
		/// This command controls joining of deletes, inserts and updates especially for datasets and relations.
		/// </remarks>
		int Save(object obj);

		/// <summary>
		/// Gets command definition built from schema information and contraint.
		/// </summary>
		/// <typeparam name="T"></typeparam>
		/// <param name="constraint"></param>
		/// <returns></returns>
		CommandDefinition GetCommandDefinition<T>(Constraint constraint);
	}
}

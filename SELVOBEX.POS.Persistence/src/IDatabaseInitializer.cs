/*
 * Declares the contract for asynchronous database setup, cancellable by token.
 */
namespace SELVOBEX.POS.Persistence;

public interface IDatabaseInitializer { Task InitializeAsync(CancellationToken cancellationToken=default); }

namespace FenleNo.Interfaces;

/// <summary>
/// Factory delegate for creating instances of <see cref="IUserService"/>
/// </summary>
/// <returns>The <see cref="IUserService"/> instance</returns>
public delegate IUserService UserServiceFactory();

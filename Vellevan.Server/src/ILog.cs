/*
 * Logging sink with separate informational and warning calls.
 */
namespace Vellevan.Server;

public interface ILog
{
  void Info(string line);

  void Warn(string line);
}

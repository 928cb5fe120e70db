/*
 * Writes an information-level log entry with the key whenever a use case or one of its parts is
 * activated or deactivated.
 */
using Serilog;
using This.Modularity;

namespace DrameDor
{
    internal class UseCaseActivationLogger : IUseCaseActivationAware
    {
        private readonly ILogger logger;

        public UseCaseActivationLogger(ILogger logger)
        {
            this.logger = logger;
        }

        public void Activate(UseCase usecase)
        {
            logger.Information($"Activating usecase: {usecase.Key}");
        }

        public void ActivatePart(UseCasePart part)
        {
            logger.Information($"Activating part: {part.Key}");
        }

        /// <summary>
        /// Always returns true, so this logger never keeps a use case or part from deactivating.
        /// </summary>
        public bool CanDeactivate(UseCase usecase)
        {
            return true;
        }

        public bool CanDeactivatePart(UseCasePart part)
        {
            return true;
        }

        public void Deactivate(UseCase usecase)
        {
            logger.Information($"Deactivating usecase: {usecase.Key}");
        }

        public void DeactivatePart(UseCasePart part)
        {
            logger.Information($"Deactivating part: {part.Key}");
        }
    }
}

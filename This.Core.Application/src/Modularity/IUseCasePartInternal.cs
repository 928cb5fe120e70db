/*
 * Internal hook that gives a use case part its use case.
 */
namespace This.Modularity
{
    internal interface IUseCasePartInternal
    {
        void SetUseCase(UseCase usecase);
    }
}

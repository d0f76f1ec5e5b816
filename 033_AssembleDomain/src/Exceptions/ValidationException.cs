/*
 * Exception carrying a ModelStateDto and using its Message as the exception message. A null DTO
 * throws NullReferenceException during construction.
 */
using System;
using Assemble.Hub.Dto;

namespace Assemble.Domain.Exceptions;

public class ValidationException : System.Exception
{
    private readonly ModelStateDto _modelStateDtoDto;

    public ValidationException(ModelStateDto modelStateDtoDto) : base(modelStateDtoDto.Message)
    {
        _modelStateDtoDto = modelStateDtoDto;
    }

    public ModelStateDto ModelStateDto => _modelStateDtoDto;
}

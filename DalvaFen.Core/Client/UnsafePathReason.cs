namespace DalvaFen.Core.Client;

CREATE TABLE Log (
  LogID INTEGER PRIMARY KEY,
  DataHorario DATETIME,
  Hora VARCHAR(20),
  TerminalWindows VARCHAR(255),
  Terminal VARCHAR(255),
  Descrizione TEXT,
  DeleteYN VARCHAR(10)
)

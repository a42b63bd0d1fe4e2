-- table written by ExceptionLogger.Log
CREATE TABLE log_exceptions (
  id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  exceptionLevel INT NOT NULL,
  exceptionClass VARCHAR(255) NOT NULL,
  exceptionMessagge TEXT,
  methodSignature TEXT,
  IPAddress VARCHAR(45),
  userAgent TEXT,
  httpReferrer TEXT,
  httpMethod VARCHAR(16),
  pathAndQuery TEXT,
  dateCreated DATETIME(6) NOT NULL
);

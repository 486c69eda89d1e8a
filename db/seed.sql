-- Input rows for a local site and the tests: workspaces, promotion links, messages, request limits.
USE obderel;
REPLACE INTO workspaces (id, opspid, status, name, language, `desc`) VALUES
  (1, 101, 'active', 'WS1', 'EN', 'First workspace'),
  (2, 101, 'active', 'WS2', 'AR', 'Second workspace');
REPLACE INTO promo_code_links (code, url) VALUES ('SALE10', 'http://127.0.0.1/WS1/en/offers'), ('WELCOME', 'http://127.0.0.1/WS1/en/home');
REPLACE INTO messages (messagekey, languagecode, eventtype, message, messagecode, httpstatuscode) VALUES
  ('OTP_INVALID', 1, 'ERROR', 'The code you entered is not valid.', 1001, 400),
  ('OTP_INVALID', 2, 'ERROR', 'Le code saisi n''est pas valide.', 1001, 400),
  ('OTP_BLOCKED', 1, 'ERROR', 'Too many attempts, try again later.', 1002, 429);
REPLACE INTO request_limits (opspid, workspace, reqtype, max_requests, period_minutes) VALUES
  (101, '7', 'APPLICATION', 3, 60),
  (101, '7', 'SIGNIN', 2, 60);
